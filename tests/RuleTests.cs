/*
 * Checks rules of the version records and of patcher_info.txt without running any scene.
 * VersionRuleTests covers numeric comparison and increment of Version_Date, the server's list of
 * newer patches, and text round trips of the server and client records. PatcherInfoRuleTests
 * writes patcher_info.txt into a new working directory and creates a PatcherInfo there, so that is
 * where it reads its settings. Dispose puts the previous working directory back after each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class VersionRuleTests
{
    static Version_Date Version(string text)
    {
        Version_Date version = new Version_Date();
        version.SetVersion(text);
        return version;
    }

    [Fact]
    public void VersionsCompareNumberByNumber()
    {
        Version_Date version = Version("1.0.9");
        version.IncreasePatchNumber();
        // Numbers are counted, not treated as text: 9 + 1 gives 10.
        Assert.Equal("1.0.10", version.ToString());

        VersionInfoForServer server = new VersionInfoForServer();
        server.parseString("{\"allInOneVersion\":{\"version\":\"1.0.9\"},\"patchVersionList\":[{\"version\":\"1.1.0\"},{\"version\":\"1.0.9\"},{\"version\":\"1.0.10\"}]}");
        // The input lists 1.1.0, 1.0.9 and 1.0.10. Only those above 1.0.9 come back, in numeric
        // order, so 1.0.10 comes before 1.1.0, where text order would put 1.0.9 between them.
        Assert.Equal(new[] { "1.0.10", "1.1.0" }, server.getNewVersionDates(Version("1.0.9")).Select(item => item.ToString()));
        Assert.Empty(server.getNewVersionDates(Version("1.1.0")));
        Assert.True(server.isMyVersionIsValid(Version("1.0.10")));
        Assert.True(server.isMyVersionIsValid(Version("1.0.9")));
        // 1.0.8 is below the all-in-one 1.0.9 and is not in the patch list.
        Assert.False(server.isMyVersionIsValid(Version("1.0.8")));
    }

    [Fact]
    public void WrittenRecordsReadBackTheSame()
    {
        VersionInfoForServer server = new VersionInfoForServer();
        server.allInOneVersion = Version("2.0.0");
        server.patchVersionList.Add(Version("2.0.1"));
        server.patchVersionList[0].FeatureInfos.Add("Faster start");
        server.patchVersionList[0].BugInfos.Add("No crash");
        server.patchVersionList[0].ImprovementInfos.Add("Smaller");
        VersionInfoForServer serverRead = new VersionInfoForServer();
        serverRead.parseString(server.write());
        // Comparing the written text shows that writing, parsing and writing again give the same
        // text, notes included.
        Assert.Equal(server.write(), serverRead.write());
        Assert.Equal("No crash", Assert.Single(serverRead.patchVersionList[0].BugInfos));

        VersionInfoForClient client = new VersionInfoForClient();
        client.version = Version("2.0.1");
        client.allInOneVersion = server.allInOneVersion;
        // lastlyUpdated carries the patch entry itself, with its notes, which must survive the
        // client round trip.
        client.lastlyUpdated = server.patchVersionList[0];
        VersionInfoForClient clientRead = new VersionInfoForClient();
        clientRead.parseString(client.write());
        Assert.Equal(client.write(), clientRead.write());
        Assert.Equal("Smaller", Assert.Single(clientRead.lastlyUpdated.ImprovementInfos));
    }
}

public class PatcherInfoRuleTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test saves and restores its own starting
    /// directory.
    /// </summary>
    readonly string previousDirectory = Environment.CurrentDirectory;

    public void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
    }

    /// <summary>Settings read from patcher_info.txt in a new working directory (none when text is null).</summary>
    static PatcherInfo Read(string text)
    {
        string folder = Scene.NewFolder();
        if (text != null)
            File.WriteAllText(folder + "/patcher_info.txt", text);
        Environment.CurrentDirectory = folder;
        // true lets Activator use a constructor that is not public.
        return (PatcherInfo)Activator.CreateInstance(typeof(PatcherInfo), true);
    }

    [Fact]
    public void SectionsHoldTheirOwnKeysAndExclusionLines()
    {
        // The text has a line before any section, which is ignored, two sections with their own
        // exclusion lines, and two bad permission lines. "rwx" is kept with 511, while "a:b:c",
        // with three parts, is dropped, leaving a count of 2.
        PatcherInfo info = Read("### server file: server.txt\nignored before any section\n### platform: Window\n### postfix: _W.zip\n### executable: run.sh\nConfig\n### permission: run.sh:493\n### permission: bad.sh:rwx\n### permission: a:b:c\n### platform: Mac\n### postfix: _M.zip\nMac/Cache\n");
        Assert.Equal("server.txt", info.ServerFileName);
        // No client file is named, so version.txt is the default.
        Assert.Equal("version.txt", info.ClientFileName);
        Assert.Equal(new[] { "Config" }, info.PlatformInfoDic["Window"].pathForExceptionList);
        Assert.Equal(new[] { "Mac/Cache" }, info.PlatformInfoDic["Mac"].pathForExceptionList);
        Assert.Equal(493, info.ChangePermissionDic["run.sh"]);
        Assert.Equal(511, info.ChangePermissionDic["bad.sh"]);
        Assert.Equal(2, info.ChangePermissionDic.Count);
        Assert.Equal("_W.zip", info.Postfix(false));
        // With no Window32 section, the 32-bit postfix falls back to _Win_32.zip.
        Assert.Equal("_Win_32.zip", info.Postfix(true));

        // run.sh is named but does not yet exist in the working directory, so Executable falls
        // back to Studio.exe. Once the file is created, run.sh is used.
        Assert.Equal("Studio.exe", info.Executable);
        File.WriteAllText("run.sh", "");
        Assert.Equal("run.sh", info.Executable);
    }

    [Fact]
    public void WithoutAWindowSectionTheDefaultsApply()
    {
        // Only a Window32 section: the 64-bit postfix and the executable keep their defaults, and
        // with no permission lines the dictionary stays null.
        PatcherInfo info = Read("### platform: Window32\n### postfix: _W32.zip\n");
        Assert.Equal("_Win.zip", info.Postfix(false));
        Assert.Equal("_W32.zip", info.Postfix(true));
        Assert.Equal("Studio.exe", info.Executable);
        Assert.Null(info.ChangePermissionDic);

        // With no file at all, the same defaults apply.
        PatcherInfo none = Read(null);
        Assert.Equal("_Win.zip", none.Postfix(false));
        Assert.Equal("Launcher.exe", none.Launcher);
        Assert.Equal("Studio.exe", none.Executable);
        Assert.Null(none.ChangePermissionDic);
    }
}
