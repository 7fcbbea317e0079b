/*
 * Builds one patch archive per configured platform by comparing the files under ./OldVersion/ with
 * those under ./CurrentVersion/. loadVersionInfo must run first: it reads the version files and
 * derives the new version, which the build thread uses for archive names and output.
 * buildPatchData starts a background thread that scans both folders into relative-path maps. It
 * then writes, for each platform, a zip holding delete.txt and a bsdiff patch for each new or
 * changed file. Afterwards it records the new version, writes both version files and, if no step
 * failed, rotates the build folders so the next build diffs against this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Ionic.Zip;
using UnityEngine;

public class PatchDataBuilder
{
	/// <summary>
	/// The progress callbacks take a status text and a fraction from 0 to 1. They and onCompleted
	/// are invoked on the build thread, not on Unity's main thread.
	/// </summary>
	public delegate void StringFloatDelegate(string text, float percentage);
	public delegate void FloatDelegate(float percentage);
	public delegate void VoidDelegate();
	/// <summary>
	/// All folder paths are relative to the process's current directory.
	/// </summary>
	const string oldOldBuildFolderPath = "./OldOldVersion/";
	const string oldBuildFolderPath = "./OldVersion/";
	const string newBuildFolderPath = "./CurrentVersion/";
	const string patchFolderPath = "./Patch/";
	/// <summary>
	/// Name of the archive entry that lists relative paths to remove, one per line; PatchWorker
	/// looks up entries by this same constant.
	/// </summary>
	public const string DeletionFileName = "delete.txt";

    /// <summary>
    /// Checked before each platform and before each file of the new build. When it is set, the
    /// thread returns at once: it does not save the current archive, write version files or invoke
    /// onCompleted.
    /// </summary>
    public bool IsTerminated { get; set; }

	public StringFloatDelegate onChangedProgress;
	public FloatDelegate onChangedScanProgress;
	public VoidDelegate onCompleted;

	VersionInfoForClient oldVersionInfo;
	public VersionInfoForClient OldVersionInfo { get { return oldVersionInfo; }}

	VersionInfoForClient newVersionInfo;
	public VersionInfoForClient NewVersionInfo { get { return newVersionInfo; }}

	VersionInfoForServer serverVersionInfo;

	/// <summary>
	/// Returns true in every case. A file that cannot be read or parsed is only logged with its
	/// name, and the freshly constructed object is kept. The new version is the client version
	/// found in ./OldVersion/ with its patch number raised by one.
	/// </summary>
	public bool loadVersionInfo()
	{
		serverVersionInfo = new VersionInfoForServer();
		try
		{
			serverVersionInfo.parseString(File.ReadAllText (patchFolderPath + PatcherInfo.Instance.ServerFileName));
		}catch
		{
			Debug.LogError(PatcherInfo.Instance.ServerFileName);
		}

		oldVersionInfo = new VersionInfoForClient();
		try
		{
			oldVersionInfo.parseString(File.ReadAllText(oldBuildFolderPath + PatcherInfo.Instance.ClientFileName));
		}
		catch
		{	
			Debug.LogError(PatcherInfo.Instance.ClientFileName);
		}

		newVersionInfo = new VersionInfoForClient();
		// Copies the old version through its string form before bumping it.
		newVersionInfo.version.SetVersion (oldVersionInfo.version.ToString());
		newVersionInfo.version.IncreasePatchNumber();

        return true;
	}

	/// <summary>
	/// Maps each file's path relative to folderPath, without a leading separator, to the path as
	/// enumerated. For example, ./CurrentVersion/Data/a.bin gives the key "Data/a.bin" (on
	/// Windows, "Data\a.bin"). Keys from both build folders must match exactly for a file to count
	/// as unchanged.
	/// </summary>
	Dictionary<string, string> buildDictionary( string folderPath, bool isForBinary = false ) {
		string fullRootPath = Path.GetFullPath (folderPath);

		Dictionary<string, string> ret = new Dictionary<string, string>();
		List<string> folderList = new List<string> ();
		folderList.Add (folderPath);

		// The total starts at 1 for the root and grows as subfolders are found, so the fraction
		// can fall during a scan. For example, a root with 3 subfolders reports 1/4 after the
		// first pass.
		int progressCounter = 0;
		int progressCounterTotal = folderList.Count;
		
		// Breadth-first walk: folderList is used as a queue, taking from the front and appending
		// subfolders at the back.
		while (folderList.Count != 0) {
            progressCounter++;
			string currentPath = Path.GetFullPath(folderList[0]);
			folderList.RemoveAt(0);

			string[] folders = Directory.GetDirectories(currentPath);
			folderList.AddRange(folders);

            progressCounterTotal += folders.Length;
            
            string[] files = Directory.GetFiles(currentPath);

			foreach (string file in files) {
				string fullPath = Path.GetFullPath(file);

				string adjustedPath;

				adjustedPath = fullPath.Remove(0, fullRootPath.Length);

				ret.Add(adjustedPath, file);		
			}

            if (onChangedScanProgress != null)
            {
                onChangedScanProgress.Invoke((1f * progressCounter) / progressCounterTotal);
            }
		}

		return ret;
	}

	/// <summary>
	/// Returns immediately. Completion is reported only through onCompleted, and loadVersionInfo
	/// must already have filled newVersionInfo and serverVersionInfo.
	/// </summary>
	public void buildPatchData()
	{
		Thread patchThread = new Thread (new ThreadStart (this.buildPatchData_Thread));
		patchThread.Start ();
	}

    public void buildPatchData_Thread()
    {
		// debug.log in the current directory is overwritten at the start of each build.
		string logPath = Path.GetFullPath(Environment.CurrentDirectory + "/")+"debug.log";
		File.WriteAllText(logPath, "Build\r\n");
        if (onChangedProgress != null)
        {
			onChangedProgress.Invoke ("Build filePath: New...", 0f);
        }
		File.AppendAllText(logPath, "Build filePath: New...\r\n");

		Dictionary<string, string> newDic = buildDictionary(newBuildFolderPath);

        if (onChangedProgress != null)
        {
			onChangedProgress.Invoke ("Build filePath: Old...", 0f);
        }
		File.AppendAllText(logPath, "Build filePath: Old...\r\n");
		Dictionary<string, string> oldDic = buildDictionary(oldBuildFolderPath);
		
		bool hasError = false;
        // The same old/new maps are compared once for each platform section; platforms differ only
        // in their exclusion entries and archive name.
        foreach (PatcherPlatformInfo info in PatcherInfo.Instance.PlatformInfoDic.Values)
        {
            if (IsTerminated)
            {
                return;
            }

            int counter = 0;
            List<string> exceptionList = new List<string>(info.pathForExceptionList.Count);
            foreach (string entry in info.pathForExceptionList)
            {
                // Normalises exclusion entries to this OS's separator, without a leading one, so
                // they can be prefix-matched against the dictionary keys, which have none either.
                exceptionList.Add(entry.Replace("/", Path.DirectorySeparatorChar.ToString()).Replace("\\", Path.DirectorySeparatorChar.ToString()).TrimStart(Path.DirectorySeparatorChar));
            }
            // The archive is named "./Patch/" + new version text + the platform postfix, so
            // rerunning with the same version replaces it.
            string patchSavePath = patchFolderPath + newVersionInfo.version.ToString() + info.postfix;

            if (File.Exists(patchSavePath))
                File.Delete(patchSavePath); // allow overwriting of existing files.

            ZipFile zipFile = new ZipFile(patchSavePath, System.Text.Encoding.UTF8);
            MemoryStream ms = null;

            // Paths present only in the old build are listed for deletion. Exclusions are not
            // applied here, and the keys use this machine's separator, which PatchWorker converts.
            StringBuilder deletionList = new StringBuilder();
            foreach (string asset in oldDic.Keys)
            {
                if (!newDic.ContainsKey(asset))
                {
                    File.AppendAllText(logPath, "add to deletion List: " + asset + "\r\n");
                    deletionList.AppendLine(asset);
                }
            }
            ms = new MemoryStream(Encoding.UTF8.GetBytes(deletionList.ToString()));
            // delete.txt is added even when the list is empty, so every archive this method saves
            // contains it.
            zipFile.AddEntry(DeletionFileName, ms.ToArray());
            ms.Close();

            // counter counts every new file, including excluded and unchanged ones, but progress
            // is reported only after a file is diffed.
            foreach (string assetName in newDic.Keys)
            {
                if (IsTerminated)
                {
                    return;
                }

                counter += 1;
                byte[] newAsset = File.ReadAllBytes(newDic[assetName]);
                byte[] oldAsset;

                string oldFilePath;
                if (!oldDic.TryGetValue(assetName, out oldFilePath))
                {
                    // A file absent from the old build is diffed against an empty array;
                    // PatchWorker applies such a patch to a newly created empty file.
                    oldAsset = new byte[0];
                }
                else
                {
                    oldAsset = File.ReadAllBytes(oldFilePath);
                }

                bool isException = false;
                for (int i = 0; i < exceptionList.Count; ++i)
                {
                    // A plain string prefix match: an exclusion entry "Data" also excludes
                    // "Database\x".
                    if (assetName.StartsWith(exceptionList[i]))
                    {
                        isException = true;
                    }
                }

                if (isException)
                {
                    continue; // skip add to update list
                }

                bool sameFile = false;
                // Bytes are compared only when the file existed before and both lengths match;
                // otherwise it is treated as changed. oldFilePath is null when TryGetValue fails.
                if (oldFilePath != null && newAsset.Length == oldAsset.Length)
                {
                    sameFile = true;
                    for (int i = 0; i < newAsset.Length; ++i)
                    {
                        if (newAsset[i] != oldAsset[i])
                        {
                            sameFile = false;
                            break;
                        }
                    }
                }


                if (!sameFile)
                {
                    try
                    {
                        ms = new MemoryStream();
                        // The entry is named by the relative key and holds the bsdiff patch, not
                        // the file contents.
                        BsDiff.BinaryPatchUtility.Create(oldAsset, newAsset, ms);
                        zipFile.AddEntry(assetName, ms.ToArray());
                        ms.Close();
                    }
                    catch (Exception e)
                    {
						File.AppendAllText(logPath, e.ToString()+", filePath: "+assetName+": "+oldAsset.Length+", "+newAsset.Length+"\r\n");
                        Debug.Log(assetName);
                        hasError = true;
                    }

                    if (onChangedProgress != null)
                    {
                        onChangedProgress.Invoke("Build a Patch for " + info.platform, (1f * counter) / newDic.Count);
                    }
                }
            }
            // Platforms whose name starts with "Mac" report the fraction of bytes transferred, and
            // all others the fraction of entries saved.
            zipFile.SaveProgress += (sender, e) =>
            {
                if (onChangedProgress != null)
                {
                    if(info.platform.StartsWith("Mac"))
                        onChangedProgress.Invoke("Compress data for " + info.platform, (1f * e.BytesTransferred) / e.TotalBytesToTransfer);
                    else
                        onChangedProgress.Invoke("Compress data for " + info.platform, (1f * e.EntriesSaved) / e.EntriesTotal);
                }
            };
            zipFile.Save();
        }

        // Runs once, after every platform archive has been saved.
        serverVersionInfo.patchVersionList.Add (newVersionInfo.version);

        newVersionInfo.allInOneVersion = oldVersionInfo.allInOneVersion;
        try
        {
            File.WriteAllText(patchFolderPath + PatcherInfo.Instance.ServerFileName, serverVersionInfo.write());
        }
        catch
        {
            hasError = true;
        }
        try
        {
            // The client version file is written into ./CurrentVersion/, so the rotation below
            // moves it into ./OldVersion/, where the next loadVersionInfo reads it.
            File.WriteAllText(newBuildFolderPath + PatcherInfo.Instance.ClientFileName, newVersionInfo.write());
        }
        catch
        {
            hasError = true;
        }

        if (onChangedProgress != null)
        {
            onChangedProgress.Invoke("Finalizing Build", 0f);
        }

        // Rotation happens only without errors. It deletes OldOldVersion, moves OldVersion there,
        // moves CurrentVersion to OldVersion and recreates an empty CurrentVersion. An IOException
        // stops the sequence at the failing step, is logged, and "Complete" is still reported.
        if (!hasError)
        {
            try
            {
                if (Directory.Exists(oldOldBuildFolderPath))
                {
                    Directory.Delete(oldOldBuildFolderPath, true);
                }
                Directory.Move(oldBuildFolderPath, oldOldBuildFolderPath);
                Directory.Move(newBuildFolderPath, oldBuildFolderPath);
                Directory.CreateDirectory(newBuildFolderPath);
            }
            catch (IOException e)
            {
				File.AppendAllText(logPath, e.ToString()+"\r\n");
                Debug.Log(e.ToString());
            }
            if (onChangedProgress != null)
            {
                onChangedProgress.Invoke("Complete", 1f);
            }
			File.AppendAllText(logPath, "Complete\r\n");
            if (onCompleted != null)
            {
                onCompleted.Invoke();
            }
        }
        else
        {
            // The folders are left in place, so the next run diffs the same two builds again.
            if (onChangedProgress != null)
            {
                onChangedProgress.Invoke("Complete bug have some errors", 1f);
            }
			File.AppendAllText(logPath, "Complete with error.\r\n");
            if (onCompleted != null)
            {
                onCompleted.Invoke();
            }
        }
    }
}
