/*
 * Runs three behaviours inside the test process, with no child scene. FpsCounter runs in
 * FrameLoop.Run for about 1.5 s while the console is captured, and its label lines are checked.
 * LogAnywhere is checked against the log file it writes on a desktop under a temporary HOME.
 * PerfTimer is checked by adding up two timed spans.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void FpsCounterShowsTheRateAfterTheFirstIntervalInsideTheScreen()
    {
        Screen.SetResolution(800, 600, false);
        FpsCounter counter = new GameObject("Fps").AddComponent<FpsCounter>();
        // 0.95 × 800 and 0.99 × 600 would give 760,594. The expected 700,580 shows the label being
        // kept inside the screen.
        counter.topLeftCornerPercent = new Vector2(0.95f, 0.99f);
        TextWriter console = Console.Out;
        StringWriter screen = new StringWriter();
        // The stub's GUI.Label writes to the console only when a label changes, so the captured
        // text holds one line per distinct reading.
        Console.SetOut(screen);
        try
        {
            float quitAt = Time.realtimeSinceStartup + 1.5f;
            // The frame callback quits after 1.5 s, and Run returns only after its shutdown calls.
            FrameLoop.Run(() =>
            {
                if (Time.realtimeSinceStartup > quitAt)
                    Application.Quit();
            });
        }
        finally
        {
            Console.SetOut(console);
        }
        // The first label is N/A because no interval has passed yet. Later lines show the rate
        // with two decimals.
        Assert.StartsWith("[GUI.Label 700,580] FPS: N/A", screen.ToString());
        Assert.Matches(new Regex(@"^\[GUI\.Label 700,580\] FPS: \d+\.\d\d$", RegexOptions.Multiline), screen.ToString());
    }

    [Fact]
    public void LogAnywhereWritesEachMessageWithItsStackUntilDisabled()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        // HOME points to a new temporary folder, so the desktop log folder read below starts empty
        // and only this test's file is found.
        Environment.SetEnvironmentVariable("HOME", Scene.NewFolder());
        try
        {
            LogAnywhere logAnywhere = new GameObject("Log").AddComponent<LogAnywhere>();
            UnityEngine.Debug.Log("first message");
            logAnywhere.enabled = false;
            UnityEngine.Debug.Log("after disabling");

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify);
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(desktop + "/studio_logs", "*_debug.log")));
            Assert.Contains("first message\n", log);
            // The test method's name appears only through the stack trace written with the
            // message.
            Assert.Contains(nameof(LogAnywhereWritesEachMessageWithItsStackUntilDisabled), log);
            Assert.DoesNotContain("after disabling", log);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void PerfTimerAddsUpTheTimeBetweenStartAndStop()
    {
        PerfTimer.Initialize();
        PerfTimer.Start(3);
        Thread.Sleep(60);
        PerfTimer.Stop(3);
        Thread.Sleep(400);
        PerfTimer.Start(3);
        Thread.Sleep(60);
        PerfTimer.Stop(3);
        // Two 60 ms spans add up to about 120 ms. The upper bound of 399 proves the 400 ms gap
        // between Stop and Start was not counted.
        Assert.InRange(PerfTimer.ElaspedMilliseconds(3), 120, 399);
        // Timer 10 was never started, so it gives -1.
        Assert.Equal(-1, PerfTimer.ElaspedMilliseconds(10));
    }
}
