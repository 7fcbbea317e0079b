/*
 * Keeps the installed version record as a lazily created singleton. Its file path joins
 * AppFolderPath, which already ends in a separator, to PatcherInfo's client file name.
 * getVersionInfo gives null when the file is absent and otherwise parses a fresh
 * VersionInfoForClient. UpdateVersionInfo overwrites the whole file with that object's write
 * output.
 */
using System.IO;

/// <summary>The install's version.txt (PatcherInfo.ClientFileName) under StudioLauncherLib.AppFolderPath.</summary>
public class LocalRepository
{
    static LocalRepository s_instance = null;
    static object s_sync = new object();

    public static LocalRepository Instance
    {
        get
        {
            // The lock makes concurrent first calls share one instance.
            lock (s_sync)
            {
                if (s_instance == null)
                {
                    s_instance = new LocalRepository();
                }
            }

            return s_instance;
        }
    }

    string FilePath
    {
        get
        {
            return StudioLauncherLib.AppFolderPath + PatcherInfo.Instance.ClientFileName;
        }
    }

    /// <summary>Null when nothing is installed yet.</summary>
    public VersionInfoForClient getVersionInfo()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        VersionInfoForClient versionInfo = new VersionInfoForClient();
        versionInfo.parseString(File.ReadAllText(FilePath));
        return versionInfo;
    }

    public void UpdateVersionInfo(VersionInfoForClient versionInfo)
    {
        File.WriteAllText(FilePath, versionInfo.write());
    }
}
