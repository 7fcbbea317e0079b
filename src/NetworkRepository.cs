/*
 * Talks to the patch server through one HttpClient. The singleton's constructor reads the base URL
 * and starts an async fetch of the server's version file, so callers poll IsVersionInfoValid
 * before using getVersionInfo. downloadPatch and downloadAllInOne stream an archive into a temp
 * file, reporting progress and then calling onComplete. Every request shares one cancellation
 * source. Terminate cancels it permanently, so any later request is cancelled too.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using UnityEngine;

/// <summary>
/// The patch server. Its base URL is the one line of PatcherInfo.TestServerFileName in the working
/// directory. When created it fetches the server's version file; IsVersionInfoValid turns true
/// once that parsed. A missing or unreachable server is only logged.
/// </summary>
public class NetworkRepository
{
    static NetworkRepository s_instance = null;
    static object s_sync = new object();

    public static NetworkRepository Instance
    {
        get
        {
            lock (s_sync)
            {
                if (s_instance == null)
                {
                    s_instance = new NetworkRepository();
                }
            }

            return s_instance;
        }
    }

    readonly HttpClient m_client = new HttpClient();
    readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
    string m_baseUrl;
    VersionInfoForServer m_versionInfo;
    /// <summary>
    /// Volatile, and written after m_versionInfo, so a thread that reads true also sees the parsed
    /// object.
    /// </summary>
    volatile bool m_isVersionInfoValid = false;

    private NetworkRepository()
    {
        try
        {
            // Only the first line is used, trimmed. If the file is missing or empty, the exception
            // is logged and no fetch starts, which leaves m_baseUrl null and IsVersionInfoValid
            // false.
            m_baseUrl = File.ReadAllLines(Environment.CurrentDirectory + "/" + PatcherInfo.Instance.TestServerFileName)[0].Trim();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return;
        }

        fetchVersionInfo();
    }

    public bool IsVersionInfoValid
    {
        get
        {
            return m_isVersionInfoValid;
        }
    }

    public VersionInfoForServer getVersionInfo()
    {
        return m_versionInfo;
    }

    /// <summary>
    /// Runs as async void, so no exception can reach the constructor. A failed fetch or parse is
    /// logged, the flag stays false and nothing tries again.
    /// </summary>
    async void fetchVersionInfo()
    {
        try
        {
            VersionInfoForServer versionInfo = new VersionInfoForServer();
            versionInfo.parseString(await m_client.GetStringAsync(m_baseUrl + PatcherInfo.Instance.ServerFileName, m_cancel.Token));
            m_versionInfo = versionInfo;
            m_isVersionInfoValid = true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void downloadPatch(Version_Date versionDate, Action<float> onProgress, Action<bool, string> onComplete)
    {
        // The URL is the base, then the dotted version such as "1.0.2", then the Postfix picked by
        // whether the process is 32-bit.
        download(m_baseUrl + versionDate + PatcherInfo.Instance.Postfix(!Environment.Is64BitProcess), onProgress, onComplete);
    }

    public void downloadAllInOne(Version_Date versionDate, Action<float> onProgress, Action<bool, string> onComplete)
    {
        // Same as downloadPatch but under the AllInOne/ folder of the server.
        download(m_baseUrl + "AllInOne/" + versionDate + PatcherInfo.Instance.Postfix(!Environment.Is64BitProcess), onProgress, onComplete);
    }

    /// <summary>Saves url into a temp file, reporting progress from 0 to 1, then onComplete(success, path).</summary>
    async void download(string url, Action<float> onProgress, Action<bool, string> onComplete)
    {
        // The temp file exists before the request, so onComplete(false, path) still gets a real
        // path.
        string downloadPath = Path.GetTempFileName();
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it, so progress can be
            // reported chunk by chunk.
            using (HttpResponseMessage response = await m_client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, m_cancel.Token))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length, total is -1 and onProgress is never called. For
                // example, 81920 of 163840 bytes reports 0.5.
                long total = response.Content.Headers.ContentLength ?? -1;
                using (Stream input = await response.Content.ReadAsStreamAsync(m_cancel.Token))
                using (FileStream output = File.Create(downloadPath))
                {
                    byte[] buffer = new byte[81920];
                    long received = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length, m_cancel.Token)) > 0)
                    {
                        output.Write(buffer, 0, count);
                        received += count;
                        if (total > 0)
                        {
                            onProgress(1f * received / total);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A cancelled transfer returns without calling onComplete.
            if (m_cancel.IsCancellationRequested)
            {
                return;
            }
            Debug.LogException(e);
            onComplete(false, downloadPath);
            return;
        }

        onComplete(true, downloadPath);
    }

    /// <summary>Cancels what is being fetched.</summary>
    public void Terminate()
    {
        m_cancel.Cancel();
    }
}
