/*
 * Appends each Unity log message to a time-stamped file in a folder under the desktop, optionally
 * followed by its stack trace. Awake builds the file name once, before OnEnable subscribes the
 * handler chosen by _includeStack; OnDisable removes that same handler.
 */
using UnityEngine;
using System;
using System.IO;

public class LogAnywhere : MonoBehaviour {
	string filename = String.Empty;
	[SerializeField] bool _includeStack = true;
	[SerializeField] bool _dontDestroyOnLoad = true;
	[SerializeField] string _logPathOnDesktop = "/studio_logs";

	void OnEnable() {
		if(_dontDestroyOnLoad) {
			// Detaching from the parent matters because DontDestroyOnLoad only keeps root objects
			// alive across scene loads.
			transform.parent = null;
			DontDestroyOnLoad(this);
		}

		if(_includeStack)
			Application.logMessageReceived += LogWithStack;
		else
			Application.logMessageReceived += Log;
	}
	
	void OnDisable() {
		if(_includeStack)
			Application.logMessageReceived -= LogWithStack;
		else
			Application.logMessageReceived -= Log;
	}
	
	void Awake() {
		if (filename == String.Empty)
		{
			string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify) + _logPathOnDesktop;
			Directory.CreateDirectory(path);
			filename = path + "/" + DateTime.Now.ToString("yyyy-M-dd HH-mm-ss") + "_debug.log";
		}
	}
	
	public void Log(string logString, string stackTrace, LogType type) {
		// Any write failure is discarded, so a log callback never throws.
		try {
			File.AppendAllText(filename, logString + "\n");
		} catch {}
	}
	
	public void LogWithStack(string logString, string stackTrace, LogType type) {
		try {
			File.AppendAllText(filename, logString + "\n" + stackTrace + "\n");
		} catch {}
	}
}
