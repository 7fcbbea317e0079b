/*
 * Builds one release folder with the builder scene and checks what comes out. The BuiltRelease
 * fixture is shared by every test in BuilderTests, so the build runs once. The first test reads
 * the patch zip, version_Patch.txt and the rotated build folders. The other two apply that zip
 * with PatchWorker: one to a copy of the previous build, which must turn into the new build, and
 * one to a file the diff does not fit, which must fail.
 */
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xunit;

/// <summary>
/// A release folder whose two builds differ by a changed, a new, a removed, two excluded (one line
/// with a leading separator) and a patcher2 file, built once by the builder scene.
/// </summary>
public class BuiltRelease
{
    /// <summary>
    /// Each fixture gets its own temporary folder, so the rotated folders left by this build cannot
    /// mix with those of another test class.
    /// </summary>
    public readonly string Folder = Scene.NewFolder();
    public readonly string Output;

    public BuiltRelease()
    {
        // The Window section's postfix gives the patch its name, 1.0.1_Win.zip. "Config" and
        // "/Logs" are the two exclusion lines, and neither folder may appear among the patch
        // entries checked below.
        Scene.Write(Folder + "/patcher_info.txt", "### platform: Window\n### postfix: _Win.zip\nConfig\n/Logs\n");
        // Both builds start with the same version record, 1.0.0. The build raises the patch number
        // to 1.0.1, which the output checks expect.
        string version = "{\"version\":{\"version\":\"1.0.0\"},\"allInOneVersion\":{\"version\":\"1.0.0\"},\"lastlyUpdated\":{\"version\":\"1.0.0\"}}";
        foreach (string build in new[] { "OldVersion", "CurrentVersion" })
        {
            Scene.Write(Folder + "/" + build + "/version.txt", version);
            // same.txt is identical in both builds, so it is not among the patch entries, and
            // neither is version.txt.
            Scene.Write(Folder + "/" + build + "/same.txt", "unchanged");
        }
        Scene.Write(Folder + "/OldVersion/Data/a.bin", "head old middle tail");
        // Both versions share a head and a tail but differ in the middle and in length. The last
        // test shows the patch entry only applies on top of the old content.
        Scene.Write(Folder + "/CurrentVersion/Data/a.bin", "head new middle, longer tail");
        Scene.Write(Folder + "/CurrentVersion/Data/new.bin", "new file");
        // A file that exists only in the old build must be named in the patch's delete.txt.
        Scene.Write(Folder + "/OldVersion/removed.txt", "removed");
        Scene.Write(Folder + "/OldVersion/Config/c.ini", "mine=1");
        Scene.Write(Folder + "/CurrentVersion/Config/c.ini", "mine=2");
        Scene.Write(Folder + "/CurrentVersion/Logs/l.txt", "log");
        // patcher2 changes between builds and is in the patch, but PatchWorker leaves the
        // installed copy alone and puts the new one in patcherUpdate.zip.
        Scene.Write(Folder + "/OldVersion/patcher2/p.dll", "patcher one");
        Scene.Write(Folder + "/CurrentVersion/patcher2/p.dll", "patcher two");
        // The Patch folder starts empty. The build writes the zip and version_Patch.txt into it.
        Directory.CreateDirectory(Folder + "/Patch");
        Output = Scene.Build(Folder);
    }
}

public class BuilderTests : IClassFixture<BuiltRelease>
{
    readonly BuiltRelease release;

    public BuilderTests(BuiltRelease release)
    {
        this.release = release;
    }

    [Fact]
    public void BuildWritesThePatchAndRotatesTheFolders()
    {
        string folder = release.Folder;
        Assert.Contains("[Version] Version: 1.0.0 -> 1.0.1", release.Output);
        // "[Version] Version: 1.0.0 -> 1.0.1" does not contain "Version: 1.0.1", so this checks a
        // second line. The newline straight after the number rules out a longer version such as
        // 1.0.10.
        Assert.Contains("[Version] Version: 1.0.1" + System.Environment.NewLine, release.Output);

        using (ZipFile patch = ZipFile.Read(folder + "/Patch/1.0.1_Win.zip"))
        {
            // Sorting makes the check independent of the order inside the zip. Config, Logs,
            // same.txt and version.txt are all absent.
            Assert.Equal(new[] { "Data/a.bin", "Data/new.bin", "delete.txt", "patcher2/p.dll" }, patch.EntryFileNames.OrderBy(name => name));
            MemoryStream deletions = new MemoryStream();
            patch["delete.txt"].Extract(deletions);
            // Trim drops the line ending after the single removed path.
            Assert.Equal("removed.txt", Encoding.UTF8.GetString(deletions.ToArray()).Trim());
        }

        VersionInfoForServer server = new VersionInfoForServer();
        server.parseString(File.ReadAllText(folder + "/Patch/version_Patch.txt"));
        // Assert.Single also fails if the build listed more than one patch.
        Assert.Equal("1.0.1", Assert.Single(server.patchVersionList).ToString());

        VersionInfoForClient built = new VersionInfoForClient();
        built.parseString(File.ReadAllText(folder + "/OldVersion/version.txt"));
        Assert.Equal("1.0.1", built.version.ToString());
        Assert.Equal("1.0.0", built.allInOneVersion.ToString());

        // After the build, the old build sits in OldOldVersion and the new one in OldVersion, and
        // CurrentVersion is left empty for the next build.
        Assert.True(File.Exists(folder + "/OldOldVersion/removed.txt"));
        Assert.True(File.Exists(folder + "/OldVersion/Data/new.bin"));
        Assert.Empty(Directory.GetFileSystemEntries(folder + "/CurrentVersion"));
    }

    [Fact]
    public void PatchWorkerTurnsTheOldBuildIntoTheNewOne()
    {
        // The install is a copy of the build from before this release, with its subfolders kept
        // through the relative paths.
        string install = Scene.NewFolder() + "/";
        foreach (string file in Directory.GetFiles(release.Folder + "/OldOldVersion", "*", SearchOption.AllDirectories))
            Scene.Write(install + Path.GetRelativePath(release.Folder + "/OldOldVersion", file), File.ReadAllText(file));

        bool? success = null;
        // success stays null if the callback is never called, and Assert.True then fails on it as
        // well.
        new PatchWorker(release.Folder + "/Patch/1.0.1_Win.zip", install, isSuccess => success = isSuccess).doWork();

        Assert.True(success);
        foreach (string file in new[] { "same.txt", "Data/a.bin", "Data/new.bin" })
            Assert.Equal(File.ReadAllText(release.Folder + "/OldVersion/" + file), File.ReadAllText(install + file));
        Assert.False(File.Exists(install + "removed.txt"));
        // Config is excluded, so the installed c.ini keeps mine=1 even though the new build has
        // mine=2.
        Assert.Equal("mine=1", File.ReadAllText(install + "Config/c.ini"));
        Assert.Equal("patcher one", File.ReadAllText(install + "patcher2/p.dll"));
        using (ZipFile patcherUpdate = ZipFile.Read(install + "patcherUpdate.zip"))
        {
            MemoryStream patcher = new MemoryStream();
            patcherUpdate["patcher2/p.dll"].Extract(patcher);
            Assert.Equal("patcher two", Encoding.UTF8.GetString(patcher.ToArray()));
        }
    }

    [Fact]
    public void PatchWorkerFailsAndKeepsTheFileWhenADiffDoesNotFitIt()
    {
        string install = Scene.NewFolder() + "/";
        // An a.bin of just "x" is not the content the diff was made from.
        Scene.Write(install + "Data/a.bin", "x");

        bool? success = null;
        new PatchWorker(release.Folder + "/Patch/1.0.1_Win.zip", install, isSuccess => success = isSuccess).doWork();

        Assert.False(success);
        // On failure, the file is left as it was.
        Assert.Equal("x", File.ReadAllText(install + "Data/a.bin"));
    }
}
