using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>The install folder, and what the launcher does to the files in it.</summary>
public static class StudioLauncherLib
{
    /// <summary>The working directory, with a trailing separator.</summary>
    public static string AppFolderPath
    {
        get
        {
            return Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>Deletes the *.iobak backups that an interrupted patch left behind.</summary>
    public static void removeOldTmp()
    {
        foreach (string backup in Directory.GetFiles(AppFolderPath, "*.iobak", SearchOption.AllDirectories))
        {
            File.Delete(backup);
        }
    }

    /// <summary>Sets each file of PatcherInfo.ChangePermissionDic to that number as its Unix mode.</summary>
    public static void changePermissionOfExecutable()
    {
        var changePermissionDic = PatcherInfo.Instance.ChangePermissionDic;
        if (changePermissionDic == null)
        {
            return;
        }

        foreach (var fileAndMode in changePermissionDic)
        {
            File.SetUnixFileMode(AppFolderPath + fileAndMode.Key, (UnixFileMode)fileAndMode.Value);
        }
    }

    /// <summary>Starts the launcher (when a patcher update waits) or the program, then quits.</summary>
    public static void Launch(bool isLauncher)
    {
        string program = isLauncher ? PatcherInfo.Instance.Launcher : PatcherInfo.Instance.Executable;
        ProcessStartInfo startInfo = new ProcessStartInfo(AppFolderPath + program);
        startInfo.WorkingDirectory = AppFolderPath;
        startInfo.UseShellExecute = true;
        Process.Start(startInfo);
        Application.Quit();
    }
}
