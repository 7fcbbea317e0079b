/*
 * Serves a release to the launcher scene over loopback HTTP and checks what the launcher shows on
 * screen and writes to disk. ServedRelease builds the release once for the whole class: an
 * all-in-one 1.0.0 zip, two builder runs giving patches 1.0.1 and 1.0.2, and release notes added
 * afterwards. Each test makes a new install folder with NewInstall and runs the launcher there, as
 * a child process. One test damages a patch file for a while, so it restores it in a finally block
 * for the other tests that share the fixture.
 */
using System;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Xunit;

/// <summary>
/// A server folder on loopback: the all-in-one 1.0.0 (with run.sh, the executable) and the patches
/// 1.0.1 and 1.0.2 from the builder scene, with release notes in version_Patch.txt.
/// </summary>
public class ServedRelease : IDisposable
{
    /// <summary>
    /// The postfix must match the zip names the builder writes. run.sh is named both as the
    /// executable and with permission 493, which is 755 in octal.
    /// </summary>
    public const string PatcherInfo = "### platform: Window\n### postfix: _Win.zip\n### executable: run.sh\n### permission: run.sh:493\n";
    public readonly string Release = Scene.NewFolder();
    internal readonly FileServer Server;

    public ServedRelease()
    {
        Scene.Write(Release + "/patcher_info.txt", PatcherInfo);
        // The release starts with the all-in-one 1.0.0 and no patches. Each builder run appends
        // one patch.
        Scene.Write(Release + "/Patch/version_Patch.txt", "{\"allInOneVersion\":{\"version\":\"1.0.0\"},\"patchVersionList\":[]}");
        // OldVersion is the 1.0.0 build, and the all-in-one zip is made from it.
        Scene.Write(Release + "/OldVersion/version.txt", "{\"version\":{\"version\":\"1.0.0\"},\"allInOneVersion\":{\"version\":\"1.0.0\"},\"lastlyUpdated\":{\"version\":\"1.0.0\"}}");
        Scene.Write(Release + "/OldVersion/run.sh", "#!/bin/sh\necho launched > launched.txt\n");
        Scene.Write(Release + "/OldVersion/data.txt", "data 1");
        using (ZipFile allInOne = new ZipFile())
        {
            allInOne.AddDirectory(Release + "/OldVersion");
            Directory.CreateDirectory(Release + "/Patch/AllInOne");
            allInOne.Save(Release + "/Patch/AllInOne/1.0.0_Win.zip");
        }
        // Each pass fills the CurrentVersion folder that the previous build emptied. "data 2"
        // becomes patch 1.0.1 and "data 3" becomes 1.0.2, and run.sh is carried over unchanged.
        foreach (string data in new[] { "data 2", "data 3" })
        {
            Scene.Write(Release + "/CurrentVersion/run.sh", File.ReadAllText(Release + "/OldVersion/run.sh"));
            Scene.Write(Release + "/CurrentVersion/data.txt", data);
            Scene.Build(Release);
        }

        // Notes are added to the written record after both builds. The fresh-install test expects
        // both lines on the launcher's screen.
        VersionInfoForServer notes = new VersionInfoForServer();
        notes.parseString(File.ReadAllText(Release + "/Patch/version_Patch.txt"));
        notes.patchVersionList[0].FeatureInfos.Add("Faster start");
        notes.patchVersionList[1].BugInfos.Add("No crash on exit");
        File.WriteAllText(Release + "/Patch/version_Patch.txt", notes.write());
        // The server's root is the Patch folder, so request paths are like AllInOne/1.0.0_Win.zip
        // or 1.0.2_Win.zip.
        Server = new FileServer(Release + "/Patch");
    }

    public string NewInstall()
    {
        string install = Scene.NewFolder();
        Scene.Write(install + "/patcher_info.txt", PatcherInfo);
        // testServer.txt holds the URL of this fixture's server.
        Scene.Write(install + "/testServer.txt", Server.Url);
        return install;
    }

    public void Dispose()
    {
        Server.Dispose();
    }
}

public class LauncherTests : IClassFixture<ServedRelease>
{
    readonly ServedRelease release;

    public LauncherTests(ServedRelease release)
    {
        this.release = release;
    }

    [Fact]
    public void FreshInstallTakesTheAllInOneAndEveryPatchThenLaunches()
    {
        string install = release.NewInstall();
        using (Scene launcher = new Scene("launcher", install))
        {
            // The Launch label only appears once the install is up to date.
            launcher.WaitFor("[Label] Launch");
            Assert.Contains("[MsgLabel] Current Version: 1.0.2", launcher.Output);
            Assert.Contains("Version 1.0.1 Release Notes", launcher.Output);
            Assert.Contains("[Item(Clone)] Faster start", launcher.Output);
            Assert.Contains("[Item(Clone)] No crash on exit", launcher.Output);
            Assert.Equal("data 3", File.ReadAllText(install + "/data.txt"));
            VersionInfoForClient installed = new VersionInfoForClient();
            installed.parseString(File.ReadAllText(install + "/version.txt"));
            Assert.Equal("1.0.2", installed.version.ToString());
            Assert.Equal("1.0.0", installed.allInOneVersion.ToString());

            // Enter launches and the launcher quits. After that, the test waits up to 100 × 100 ms
            // for the file that run.sh writes.
            launcher.Type("");
            launcher.WaitForExit();
        }
        for (int i = 0; i < 100 && !File.Exists(install + "/launched.txt"); ++i)
            Thread.Sleep(100);
        Assert.True(File.Exists(install + "/launched.txt"), "run.sh did not start");
    }

    [Fact]
    public void AFailedDownloadOfTheAllInOneOrAPatchEndsInRetry()
    {
        // Two passes: an empty install, which needs the all-in-one, and a 1.0.1 install, which
        // needs only patch 1.0.2.
        foreach (bool installed in new[] { false, true })
        {
            string install = release.NewInstall();
            // With the _Gone.zip postfix, each zip name the launcher asks for is missing on the
            // server, which answers 404.
            Scene.Write(install + "/patcher_info.txt", "### platform: Window\n### postfix: _Gone.zip\n");
            if (installed)
                File.Copy(release.Release + "/OldOldVersion/version.txt", install + "/version.txt");
            using (Scene launcher = new Scene("launcher", install))
            {
                launcher.WaitFor("[Label] Retry");
                Assert.Contains("[MsgLabel] Unknown Error", launcher.Output);
            }
        }
    }

    [Fact]
    public void DamagedPatchEndsInRetryAndRetryCompletesOnceMended()
    {
        string install = release.NewInstall();
        // A 1.0.1 install, so 1.0.2 is the only patch it fetches.
        foreach (string file in new[] { "version.txt", "run.sh", "data.txt" })
            File.Copy(release.Release + "/OldOldVersion/" + file, install + "/" + file);
        string patch = release.Release + "/Patch/1.0.2_Win.zip";
        byte[] good = File.ReadAllBytes(patch);
        // Replacing the zip with plain text makes the download succeed but the patch unreadable.
        File.WriteAllText(patch, "damaged");
        try
        {
            using (Scene launcher = new Scene("launcher", install))
            {
                launcher.WaitFor("[Label] Retry");
                Assert.Contains("[MsgLabel] Unknown Error", launcher.Output);
                Assert.Contains("[RemainingTimeLabel] Updating is aborted", launcher.Output);
                Assert.Contains("EventTracking: exception event sent", launcher.Output);
                // With the update aborted, no release notes are shown.
                Assert.DoesNotContain("Version 1.0.1 Release Notes", launcher.Output);

                // Restore the zip, then Enter retries in the same launcher process.
                File.WriteAllBytes(patch, good);
                launcher.Type("");
                launcher.WaitFor("[MsgLabel] Current Version: 1.0.2");
                Assert.Equal("data 3", File.ReadAllText(install + "/data.txt"));
                launcher.Type("q");
                launcher.WaitForExit();
            }
        }
        finally
        {
            // Runs even when an assertion fails, so later tests on this fixture get the good
            // patch.
            File.WriteAllBytes(patch, good);
        }
    }
}
