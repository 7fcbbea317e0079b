/*
 * Holds the settings read once from patcher_info.txt in a lazily created, process-wide instance.
 * Each line is checked against the global "### …:" prefixes first, so file names may be set
 * anywhere in the file. A "### platform:" line starts a section, and the lines after it fill that
 * section: postfix, executable, launcher, permissions, and any other non-empty line as an
 * exclusion path for PatchDataBuilder. The platform accessors pick the "Mac" section on macOS
 * player or editor and otherwise the "Window" section, with "Window32" used for 32-bit postfixes
 * and as an executable fallback. Missing sections give hard-coded names.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;

/// <summary>
/// One platform section. Init creates both collections, so they are never null. The string fields
/// stay null unless their line appears with a value.
/// </summary>
public class PatcherPlatformInfo
{
    public string platform;
    public string postfix;
    public string executable;
    public string launcher;
    public List<string> pathForExceptionList;
    public Dictionary<string, int> changePermissionDic;
}

/// <summary>
/// Settings read from patcher_info.txt. If the file is absent, the defaults remain, the
/// platform accessors give their hard-coded names, and PlatformInfoDic stays null.
/// </summary>
public class PatcherInfo
{
    #region Singleton implementation
    // Source: http://msdn.microsoft.com/en-us/library/ff650316.aspx
    static PatcherInfo s_instance = null;
    /// <summary>
    /// The lock lets the build thread and the main thread ask for Instance at the same time and
    /// still get one object.
    /// </summary>
    static object s_sync = new object();

    public static PatcherInfo Instance
    {
        get
        {
            lock (s_sync)
            {
                if (s_instance == null)
                {
                    s_instance = new PatcherInfo();
                }
            }

            return s_instance;
        }
    }
    #endregion

    const string PatcherInfoFileName = "patcher_info.txt";
    /// <summary>
    /// Section names are matched exactly and case-sensitively as dictionary keys.
    /// </summary>
    const string PlatformWindow = "Window";
    const string PlatformWindow32 = "Window32";
    const string PlatformMac = "Mac";
    #region Keyword for the file
    /// <summary>
    /// Prefixes must start the line. An indented key inside a section therefore does not match and
    /// becomes an exclusion entry.
    /// </summary>
    const string InfoPrefixProgram = "### program:";
    const string InfoPrefixServerFile = "### server file:";
    const string InfoPrefixClientFile = "### client file:";
    const string InfoPrefixTestServerFile = "### test server file:";
    const string InfoPrefixPlatform = "### platform:";
    const string InfoPrefixPatchPostfix = "### postfix:";
    const string InfoPrefixExecutable = "### executable:";
    const string InfoPrefixLauncher = "### launcher:";
    const string InfoPrefixPermissionChange = "### permission:";
    #endregion
    
    /// <summary>
    /// Defaults used when the file, the line or its value is missing.
    /// </summary>
    string m_programName = "Studio";
    string m_serverFileName = "version_Patch.txt";
    string m_clientFileName = "version.txt";
    string m_testServerFileName = "testServer.txt";
    Dictionary<string, PatcherPlatformInfo> m_platformInfoDic;

    private PatcherInfo()
    {
        // In the macOS editor the file is read from the DataForRelease subfolder; everywhere else
        // it is read from the working directory.
        string patcherInfoFilePath = Environment.CurrentDirectory + "/";
        if (Application.platform == RuntimePlatform.OSXEditor)
        {
            patcherInfoFilePath = Environment.CurrentDirectory + "/DataForRelease/";
        }

        string fileFullPath = patcherInfoFilePath + PatcherInfoFileName;
        if (File.Exists(fileFullPath))
        {
            Init(File.ReadAllLines(fileFullPath));
        }
    }

    /// <summary>
    /// Lines before the first platform header that match no global prefix are ignored. Only
    /// zero-length lines are skipped, so a line of spaces inside a section becomes an exclusion
    /// entry.
    /// </summary>
    void Init(string[] lines)
    {
        m_platformInfoDic = new Dictionary<string, PatcherPlatformInfo>();
        PatcherPlatformInfo currentPatcherPlatformInfo = null;

        foreach (string line in lines)
        {
            if (line.Length == 0)
                continue;

            if (line.StartsWith(InfoPrefixProgram))
            {
                string fileName = line.Substring(InfoPrefixProgram.Length).Trim();
                if (fileName.Length != 0)
                {
                    m_programName = fileName;
                }
            }
            else if (line.StartsWith(InfoPrefixServerFile))
            {
                string fileName = line.Substring(InfoPrefixServerFile.Length).Trim();
                if (fileName.Length != 0)
                {
                    m_serverFileName = fileName;
                }
            }
            else if (line.StartsWith(InfoPrefixClientFile))
            {
                string fileName = line.Substring(InfoPrefixClientFile.Length).Trim();
                if (fileName.Length != 0)
                {
                    m_clientFileName = fileName;
                }
            }
            else if (line.StartsWith(InfoPrefixTestServerFile))
            {
                string fileName = line.Substring(InfoPrefixTestServerFile.Length).Trim();
                if (fileName.Length != 0)
                {
                    m_testServerFileName = fileName;
                }
            }
            else if (line.StartsWith(InfoPrefixPlatform))
            {
                string platform = line.Substring(InfoPrefixPlatform.Length).Trim();
                if (platform.Length != 0)
                {
                    currentPatcherPlatformInfo = new PatcherPlatformInfo();
                    currentPatcherPlatformInfo.platform = platform;
                    currentPatcherPlatformInfo.pathForExceptionList = new List<string>();
                    currentPatcherPlatformInfo.changePermissionDic = new Dictionary<string, int>();
                    // A second header with the same name makes Dictionary.Add throw, and the
                    // exception leaves the constructor.
                    m_platformInfoDic.Add(platform, currentPatcherPlatformInfo);
                }
            }
            else if (currentPatcherPlatformInfo != null)
            {
                if (line.StartsWith(InfoPrefixPatchPostfix))
                {
                    string postfix = line.Substring(InfoPrefixPatchPostfix.Length).Trim();
                    if (postfix.Length != 0)
                    {
                        currentPatcherPlatformInfo.postfix = postfix;
                    }
                }
                else if (line.StartsWith(InfoPrefixExecutable))
                {
                    string executable = line.Substring(InfoPrefixExecutable.Length).Trim();
                    if (executable.Length != 0)
                    {
                        currentPatcherPlatformInfo.executable = executable;
                    }
                }
                else if (line.StartsWith(InfoPrefixLauncher))
                {
                    string launcher = line.Substring(InfoPrefixLauncher.Length).Trim();
                    if (launcher.Length != 0)
                    {
                        currentPatcherPlatformInfo.launcher = launcher;
                    }
                }
                else if (line.StartsWith(InfoPrefixPermissionChange))
                {
                    // The value has the form "name:number", for example "Studio:493", which stores
                    // 493 under "Studio". A line that does not split into exactly two parts is
                    // ignored, and a number that fails to parse falls back to 511. A repeated name
                    // throws from Dictionary.Add.
                    string[] parts = line.Substring(InfoPrefixPermissionChange.Length).Trim().Split(':');
                    if (parts.Length == 2)
                    {
                        string fileName = parts[0].Trim();
                        int permission = 511;
                        try
                        {
                            permission = int.Parse(parts[1].Trim());
                        }
                        catch(Exception ex)
                        {
                            Debug.Log("Permission parsing fail:" + ex.ToString());
                        }
                        currentPatcherPlatformInfo.changePermissionDic.Add(fileName, permission);
                    }
                }
                else
                {
                    currentPatcherPlatformInfo.pathForExceptionList.Add(line);
                }
            }
        }
    }

    public string ProgramName
    {
        get
        {
            return m_programName;
        }
    }

    public string ServerFileName
    {
        get
        {
            return m_serverFileName;
        }
    }

    public string ClientFileName
    {
        get
        {
            return m_clientFileName;
        }
    }

    public string TestServerFileName
    {
        get
        {
            return m_testServerFileName;
        }
    }

    public Dictionary<string, PatcherPlatformInfo> PlatformInfoDic
    {
        get
        {
            return m_platformInfoDic;
        }
    }

    /// <summary>
    /// Returns the section's launcher even when it is null. Window32 is never consulted here.
    /// </summary>
    public string Launcher
    {
        get
        {
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformMac, out ppi))
                {
                    return ppi.launcher;
                }
                return "Launcher.app";
            }
            else
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformWindow, out ppi))
                {
                    return ppi.launcher;
                }
                return "Launcher.exe";
            }
        }
    }

    /// <summary>
    /// On Windows the "Window" executable is used if it exists under
    /// StudioLauncherLib.AppFolderPath, otherwise the "Window32" one. Without a "Window" section
    /// the code goes straight to "Studio.exe" without checking "Window32".
    /// </summary>
    public string Executable
    {
        get
        {
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformMac, out ppi))
                {
                    return ppi.executable;
                }
                return "Studio.app";
            }
            else
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformWindow, out ppi))
                {
                    if (File.Exists(StudioLauncherLib.AppFolderPath + ppi.executable))
                    {
                        return ppi.executable;
                    }
                    if (m_platformInfoDic.TryGetValue(PlatformWindow32, out ppi))
                    {
                        if (File.Exists(StudioLauncherLib.AppFolderPath + ppi.executable))
                        {
                            return ppi.executable;
                        }
                    }
                }
                return "Studio.exe";
            }
        }
    }

    /// <summary>
    /// Returns null when the platform has no section, so callers must allow for that.
    /// </summary>
    public Dictionary<string, int> ChangePermissionDic
    {
        get
        {
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformMac, out ppi))
                {
                    return ppi.changePermissionDic;
                }
                return null;
            }
            else
            {
                PatcherPlatformInfo ppi;
                if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformWindow, out ppi))
                {
                    return ppi.changePermissionDic;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// On macOS is32bit is ignored. The Windows defaults are used only when the matching section is
    /// missing; a section without a postfix line returns null.
    /// </summary>
    public string Postfix(bool is32bit)
    {
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            PatcherPlatformInfo ppi;
            if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformMac, out ppi))
            {
                return ppi.postfix;
            }
            return "_Mac.zip";
        }
		else if (is32bit)
        {
            PatcherPlatformInfo ppi;
            if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformWindow32, out ppi))
            {
                return ppi.postfix;
            }
            return "_Win_32.zip";
        }
        else
        {
            PatcherPlatformInfo ppi;
            if (m_platformInfoDic != null && m_platformInfoDic.TryGetValue(PlatformWindow, out ppi))
            {
                return ppi.postfix;
            }
            return "_Win.zip";
        }
    }
}
