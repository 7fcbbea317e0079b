using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using UnityEngine;

public class PatchWorker
{
	public delegate void BoolDelegate(bool isSuccess);
	public delegate void FloatCallback(float percentage);
	public BoolDelegate callback;
	public FloatCallback onProgressChanged;

	private string zipFilePath;
	private string exportPath;

	/// <summary>
	/// Entries whose directory name starts with this text, such as "patcher2/x.dll", count as the
	/// patcher's own files.
	/// </summary>
	private const string k_PatcherFolderName = "patcher2";
	private const string k_PatcherUpdateFilename = "patcherUpdate.zip";
	/// <summary>
	/// Comment set on an entry in patcherUpdate.zip whose file was deleted.
	/// </summary>
	private const string k_DeletionCommentName = "Deleted";

	public PatchWorker(string zipFilePath, string exportPath, BoolDelegate callback) 
	{
		this.zipFilePath = zipFilePath;
		this.exportPath = exportPath;
		this.callback = callback;

	}

	/// <summary>
	/// Both paths are made absolute, and a separator is appended to the base so that "/game" does
	/// not accept "/game2/x". The comparison is ordinal and case-sensitive, and an empty exportPath
	/// means the current directory.
	/// </summary>
	private bool IsInsideExportPath(string path)
	{
		string basePath = Path.GetFullPath(string.IsNullOrEmpty(exportPath) ? "." : exportPath);
		if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
		{
			basePath += Path.DirectorySeparatorChar;
		}
		return Path.GetFullPath(path).StartsWith(basePath, System.StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns the deletion list already staged in patcherUpdate.zip, so patcher deletions build up
	/// across patches. Blank lines are dropped, and an archive without delete.txt gives an empty
	/// list.
	/// </summary>
	private System.Collections.Generic.List<string> LoadPreviousDeletionListForPatcher(ZipFile patcherUpdateZipFile)
	{
		var deletionListForPatcher = new System.Collections.Generic.List<string> ();
		if (patcherUpdateZipFile.ContainsEntry(PatchDataBuilder.DeletionFileName)) {
			var deletionEntry = patcherUpdateZipFile[PatchDataBuilder.DeletionFileName];
			var deletionEntryMs = new MemoryStream ();
			deletionEntry.Extract (deletionEntryMs);
			deletionListForPatcher.AddRange(Encoding.UTF8.GetString(deletionEntryMs.ToArray ()).Split ('\n'));
			deletionListForPatcher.RemoveAll (s => string.IsNullOrEmpty (s.Trim ()));
			deletionEntryMs.Close ();
		}
		return deletionListForPatcher;
	}

	/// <summary>
	/// The caller must check first that patchZipFile has delete.txt. Backslashes are turned into
	/// this machine's separator so that lists built on Windows resolve elsewhere.
	/// </summary>
	private void SplitDeletionListForPatcherAndOthers(ZipFile patchZipFile, ZipFile patcherUpdateZipFile, 
		System.Collections.Generic.List<string> deletionListForPatcher, System.Collections.Generic.List<string> deletionList)
	{
		var deletionListEntry = patchZipFile [PatchDataBuilder.DeletionFileName];
		var deletionListMs = new MemoryStream ();
		deletionListEntry.Extract (deletionListMs);
		var fullDeletionList = new System.Collections.Generic.List<string> ();
		fullDeletionList.AddRange(Encoding.UTF8.GetString(deletionListMs.ToArray ()).Replace('\\', Path.DirectorySeparatorChar).Split ('\n'));
		fullDeletionList.RemoveAll (s => string.IsNullOrEmpty (s.Trim ()));
		foreach (var deletion in fullDeletionList) {
			if (!IsInsideExportPath (Path.Combine (exportPath, deletion.Trim ()))) {
				Debug.LogError ("Deletion entry outside of export path: " + deletion);
				continue;
			}
			// Patcher deletions are recorded as full paths. An entry already staged for that file
			// is replaced with empty content and marked with the deletion comment.
			if (Path.GetDirectoryName (deletion).StartsWith(k_PatcherFolderName)) {
				deletionListForPatcher.Add (Path.Combine (exportPath, deletion.Trim ()));
				if (patcherUpdateZipFile.ContainsEntry (deletion)) {
					patcherUpdateZipFile.UpdateEntry (deletion, "");
					//Setting extra attribute on zip file, for what ever reason the attribute won't getting save
				patcherUpdateZipFile [deletion].Comment = k_DeletionCommentName;
			}
		} else {
			// Other files are removed during the swap in doWork.
			deletionList.Add(Path.Combine(exportPath, deletion.Trim()));
		}
	}
	deletionListMs.Close ();
	// Rewrites delete.txt in patcherUpdate.zip with the earlier entries plus the new ones, all as
	// full paths; nothing is written when the list is empty.
	if (deletionListForPatcher.Count > 0) {
		var deletionListForPatcherString = new StringBuilder();
		foreach (var deletion in deletionListForPatcher) {
			deletionListForPatcherString.AppendLine (deletion);
		}

		if (patcherUpdateZipFile.ContainsEntry(PatchDataBuilder.DeletionFileName)) {
			patcherUpdateZipFile.RemoveEntry (PatchDataBuilder.DeletionFileName);
		}
		var deletionListForPatcherString_ms = new MemoryStream (Encoding.UTF8.GetBytes (deletionListForPatcherString.ToString ()));
		patcherUpdateZipFile.AddEntry(PatchDataBuilder.DeletionFileName, deletionListForPatcherString_ms.ToArray ());
		deletionListForPatcherString_ms.Close ();
	}
	}

	public void doWork()
	{
		Stream baseInput = null;
		Stream newFileOutput = null;
		ZipFile patchZip = null;
		ZipFile patcherUpdateZip = null;
		try 
		{
			MemoryStream ms;
			patchZip = new ZipFile (zipFilePath, System.Text.Encoding.UTF8);
			// patcherUpdate.zip sits in exportPath. If it does not exist yet, DotNetZip starts an
			// empty archive that is created only on Save.
			patcherUpdateZip = new ZipFile (Path.Combine (exportPath, k_PatcherUpdateFilename), System.Text.Encoding.UTF8);
			var deletionList = new System.Collections.Generic.List<string> ();
			var deletionListForPatcher = this.LoadPreviousDeletionListForPatcher(patcherUpdateZip);
			// Only the entries that the loop below applies count towards the progress.
			var totalProgress = patchZip.Entries.Count (e => !e.IsDirectory && e.FileName != PatchDataBuilder.DeletionFileName && !e.FileName.EndsWith (".DS_Store"));
			var progressCounter = 0;

			if (patchZip.ContainsEntry (PatchDataBuilder.DeletionFileName))
			{
				this.SplitDeletionListForPatcherAndOthers (patchZip, patcherUpdateZip, deletionListForPatcher, deletionList);
			}

			var updateFileList = new System.Collections.Generic.HashSet<string> ();

			foreach (ZipEntry entry in patchZip) 
			{
				baseInput = null;
				// Decides whether the entry is a patcher file, which is staged in
				// patcherUpdate.zip instead of written to disk.
				var hasPatcher = Path.GetDirectoryName(entry.FileName).StartsWith(k_PatcherFolderName);

				var fullFilePath = Path.Combine (exportPath, entry.FileName);

				if (!IsInsideExportPath (fullFilePath))
				{
					Debug.LogError ("Patch entry outside of export path: " + entry.FileName);
					continue;
				}

				if(fullFilePath.EndsWith(".DS_Store"))
				{
					continue;
				}

				if (entry.FileName == PatchDataBuilder.DeletionFileName)
				{
					continue;
				}

				// A patcher file already staged is patched from its staged copy, so successive
				// patches build on one another rather than on the file on disk.
				if (hasPatcher && patcherUpdateZip.ContainsEntry (entry.FileName))
				{
					baseInput = new MemoryStream ();
					patcherUpdateZip [entry.FileName].Extract (baseInput);
				}

				if (baseInput == null) 
				{
					if (!Directory.Exists (Path.GetDirectoryName (fullFilePath))) 
					{
						Directory.CreateDirectory (Path.GetDirectoryName (fullFilePath));
					}
					if(entry.IsDirectory)
					{
						// if the entry is a directory, we don't need the following stream
						continue;
					}
					
					// OpenOrCreate gives a file new in this patch an empty base, which matches the
					// empty old input PatchDataBuilder diffs against.
					baseInput = new FileStream (fullFilePath, FileMode.OpenOrCreate, FileAccess.Read);
				}	

				ms = new MemoryStream();
				entry.Extract(ms);
		
				if(hasPatcher)
				{
					newFileOutput = new MemoryStream();
				}
				else
				{
					newFileOutput = new FileStream (fullFilePath+".txt", FileMode.Create, FileAccess.Write);
				}
						
				// Apply receives a factory, and each call returns a new stream over the same patch
				// bytes.
				try
				{
					// A failed diff fails the whole patch: nothing has been swapped in yet.
					BsDiff.BinaryPatchUtility.Apply(baseInput, ()=>{ return new MemoryStream(ms.ToArray()); }, newFileOutput);
					
				}
				catch(System.Exception e)
				{
					Debug.LogException (e);
					throw;
				}
				

				if(hasPatcher)
				{
					// The old entry is removed first because DotNetZip's AddEntry does not accept
					// a name that already exists.
					if (patcherUpdateZip.ContainsEntry (entry.FileName)) {
						patcherUpdateZip.RemoveEntry (entry.FileName);
					}
					patcherUpdateZip.AddEntry (entry.FileName, ((MemoryStream)newFileOutput).ToArray ());
					newFileOutput.Close();
					baseInput.Close();
				}
				else
				{
					baseInput.Close();
					newFileOutput.Close();

					// Only ordinary files take part in the swap; patcher files stay in
					// patcherUpdate.zip.
					updateFileList.Add(fullFilePath);
				}

				progressCounter++;
				if(onProgressChanged != null)
				{
					onProgressChanged(1f * progressCounter / totalProgress);
				}
			}

			// Swap protocol: each original is renamed to .iobak, each .txt result is moved into
			// place, then the backups are deleted. On any failure the backups are moved back and
			// the .txt files are removed; a result already moved in gives way to its backup.
			var backupFileSet = new System.Collections.Generic.HashSet<string>();
			try
			{
				foreach(var updateFile in updateFileList)
				{
					// Any .iobak left from an earlier run is removed because File.Move needs a
					// free destination.
					if (File.Exists (updateFile+".iobak")) 
					{
						File.Delete (updateFile + ".iobak");
					}
					File.Move (updateFile, updateFile + ".iobak");
					backupFileSet.Add (updateFile);
				}
				foreach(var deleteFile in deletionList)
				{
					if (File.Exists (deleteFile+".iobak")) 
					{
						File.Delete (deleteFile + ".iobak");
					}
					// Deletion paths that do not exist are skipped and get no backup.
					if(File.Exists(deleteFile))
					{
						File.Move(deleteFile, deleteFile+".iobak");
						backupFileSet.Add(deleteFile);
					}
				}

				foreach(var updateFile in updateFileList)
				{
					File.Move(updateFile+".txt", updateFile);
				}

				// Backups are deleted only after every .txt result has been moved into place.
				foreach(var registeredFile in backupFileSet)
				{
					File.Delete(registeredFile + ".iobak");
				}
			}
			catch
			{
				foreach(var registeredFile in backupFileSet)
				{
					if (File.Exists (registeredFile + ".iobak"))
					{
						File.Delete (registeredFile);
						File.Move(registeredFile + ".iobak", registeredFile);
					}
				}
				foreach(var updateFile in updateFileList)
				{
					File.Delete(updateFile+".txt");
				}

				callback(false);
				return;
			}

			// The archive is saved only when it has entries, so no empty patcherUpdate.zip is
			// created.
			if (patcherUpdateZip.Entries.Count != 0) {
				patcherUpdateZip.Save ();
			}

			callback(true);
		}
		catch (System.Exception e) 
		{
			// Failures before the swap, including a failed diff, end here. They close the open
			// streams and report false; originals on disk are still unchanged.
			Debug.LogException (e);
			if (baseInput != null) baseInput.Close ();
			if (newFileOutput != null) newFileOutput.Close ();
			callback(false);
		}	
		finally
		{
			// Both archives are disposed on every path, after callback has run.
			if (patchZip != null) patchZip.Dispose ();
			if (patcherUpdateZip != null) patcherUpdateZip.Dispose ();
		}
	}
}
