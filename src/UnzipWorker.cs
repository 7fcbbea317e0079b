using System;
using System.Text;
using Ionic.Zip;
using UnityEngine;

/// <summary>
/// Extracts every entry of a zip archive under exportPath, in the same shape as PatchWorker: run
/// doWork on a worker thread; progress is reported per entry, then callback(true), or
/// callback(false) on any failure.
/// </summary>
public class UnzipWorker
{
	public delegate void BoolDelegate(bool isSuccess);
	public delegate void FloatCallback(float percentage);
	public BoolDelegate callback;
	public FloatCallback onProgressChanged;

	private string zipFilePath;
	private string exportPath;
	private bool overwrite;

	public UnzipWorker(string zipFilePath, string exportPath, BoolDelegate callback, bool overwrite)
	{
		this.zipFilePath = zipFilePath;
		this.exportPath = exportPath;
		this.callback = callback;
		this.overwrite = overwrite;
	}

	public void doWork()
	{
		try
		{
			using (ZipFile zipFile = ZipFile.Read(zipFilePath, new ReadOptions { Encoding = Encoding.UTF8 }))
			{
				var progressCounter = 0;
				foreach (ZipEntry entry in zipFile)
				{
					entry.Extract(exportPath, overwrite ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite);

					progressCounter++;
					if (onProgressChanged != null)
					{
						onProgressChanged(1f * progressCounter / zipFile.Count);
					}
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			callback(false);
			return;
		}

		callback(true);
	}
}
