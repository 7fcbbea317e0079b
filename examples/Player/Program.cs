// The host's part, in place of the Unity player: builds the objects of one scene in code, with
// the names that the scene's scripts look up, and runs the frame loop in the working directory.
// Each line typed clicks the scene's button; "q" quits.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Scene choice needs exactly one argument, so no argument or two arguments give the usage text
    /// and exit code 2. "builder" and "launcher" return the scene's button for typed lines to
    /// click. "fps" leaves button null, so there typed lines only matter when they are "q". Main
    /// returns 0 once FrameLoop.Run returns.
    /// </summary>
    public static int Main(string[] args)
    {
        UIButton button = null;
        switch (args.Length == 1 ? args[0] : "")
        {
            case "builder":
                button = BuildBuilderScene();
                break;
            case "launcher":
                button = BuildLauncherScene();
                break;
            case "fps":
                new GameObject("Fps").AddComponent<FpsScene>();
                break;
            default:
                Console.Error.WriteLine("usage: Player builder|launcher|fps");
                return 2;
        }

        // Console.ReadLine blocks, so lines are read on their own thread and passed to the frame
        // loop's callback through a concurrent queue. The frame loop never waits on the console.
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                typed.Enqueue(line.Trim());
        });
        // A background thread still blocked in ReadLine does not keep the process alive once Main
        // has returned.
        reader.IsBackground = true;
        reader.Start();

        FrameLoop.Run(() =>
        {
            string line;
            // Every line queued since the last drain is handled in order. An empty line trims to
            // "" and so clicks like any other. Lines that follow a "q" in the same drain still
            // click.
            while (typed.TryDequeue(out line))
            {
                if (line == "q")
                    Application.Quit();
                else if (button != null)
                    button.OnClick();
            }
        });
        return 0;
    }

    /// <summary>
    /// Transform.Find matches a direct child by name, so scene scripts can only find objects whose
    /// parent chain matches the path they walk down.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>
    /// Builds PatchDataBuilder/Contents with Version, Build and ProgressBar/Label under it, and
    /// returns Build's UIButton as the button to click.
    /// </summary>
    static UIButton BuildBuilderScene()
    {
        new GameObject("UI Root").AddComponent<UICamera>();
        GameObject root = new GameObject("PatchDataBuilder");
        GameObject contents = Child(root, "Contents");
        Child(contents, "Version").AddComponent<UILabel>();
        UIButton build = Child(contents, "Build").AddComponent<UIButton>();
        GameObject progressBar = Child(contents, "ProgressBar");
        progressBar.AddComponent<UIProgressBar>();
        Child(progressBar, "Label").AddComponent<UILabel>();
        // AddComponent runs Awake at once, so PatchDataBuilderUI goes on last, after every child
        // it looks up exists.
        root.AddComponent<PatchDataBuilderUI>();
        return build;
    }

    static UIButton BuildLauncherScene()
    {
        new GameObject("UI Root").AddComponent<UICamera>();
        // Resources.Load finds only registered names, so each prefab is registered here under its
        // name with a UILabel. Instantiate then gives copies that carry a fresh UILabel.
        foreach (string prefab in new[] { "Version", "Section", "Item" })
        {
            GameObject prefabObject = new GameObject(prefab);
            prefabObject.AddComponent<UILabel>();
            Resources.Register(prefab, prefabObject);
        }

        GameObject root = new GameObject("Launcher");
        GameObject contents = Child(root, "Contents");
        GameObject progressBox = Child(contents, "ProgressBox");
        Child(progressBox, "ProgressBar").AddComponent<UIProgressBar>();
        Child(progressBox, "RemainingTimeLabel").AddComponent<UILabel>();
        Child(progressBox, "MsgLabel").AddComponent<UILabel>();
        // The scroll view sits one level deeper, as Launcher/Contents/ReleaseNoteArea/ScrollView.
        GameObject scrollView = Child(Child(contents, "ReleaseNoteArea"), "ScrollView");
        scrollView.AddComponent<UIScrollView>();
        scrollView.AddComponent<UIPanel>();
        GameObject updating = Child(contents, "Updating");
        UIButton button = updating.AddComponent<UIButton>();
        // The button can't be clicked until the update ends or fails.
        updating.AddComponent<Collider>().enabled = false;
        Child(contents, "Label").AddComponent<UILabel>().text = "Updating";
        // Added last for the same reason as in the builder scene: its Awake runs here and needs
        // the whole hierarchy built.
        root.AddComponent<Launcher_Page2>();
        return button;
    }
}

/// <summary>
/// The fps scene: FpsCounter and LogAnywhere on one object; PerfTimer slot 0 times the frames,
/// and the figure is logged each second. It quits after three seconds.
/// </summary>
public class FpsScene : MonoBehaviour
{
    int frames;
    float lastReport;

    /// <summary>
    /// PerfTimer is initialized in Awake so that slot 0 can be started in Start.
    /// </summary>
    void Awake()
    {
        gameObject.AddComponent<FpsCounter>();
        gameObject.AddComponent<LogAnywhere>();
        PerfTimer.Initialize();
    }

    void Start()
    {
        PerfTimer.Start(0);
    }

    void Update()
    {
        ++frames;
        // lastReport starts at 0, so the first report comes once realtime reaches 1 s. After that,
        // one report comes at least a second after the last. The report taken after 3 s quits.
        if (Time.realtimeSinceStartup - lastReport < 1f)
            return;
        lastReport = Time.realtimeSinceStartup;
        PerfTimer.Stop(0);
        Debug.Log("PerfTimer: " + frames + " frames in " + PerfTimer.ElaspedMilliseconds(0) + " ms");
        PerfTimer.Start(0);
        if (lastReport > 3f)
            Application.Quit();
    }
}
