/*
 * Runs the launcher's update screen. Once the network repository reports valid version info,
 * Update compares the server and local versions once, queues an all-in-one package and/or data
 * patches, and adds release notes for each. updateUpdatingItem takes queued items from the front.
 * Each download callback starts an unzip or patch worker on a new thread, whose success handler
 * saves the new version and calls updateUpdatingItem again. Callbacks change the UI only through
 * text, progress and flag fields plus isNeedUpdateState, and widgets change only in updateState,
 * called from Update. An empty queue shows Launch; an error shows Retry, and OnClickLaunch resets
 * state for a new check.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public class Launcher_Page2 : MonoBehaviour
{
    /// <summary>
    /// Pending work in order, with index 0 taken next. Filled once per version check in Update,
    /// emptied by updateUpdatingItem, and cleared on retry.
    /// </summary>
    List<UpdateItem> updateWaitingList = new List<UpdateItem>();
    /// <summary>
    /// The item currently downloading or installing. Its type selects the download call and, in the
    /// patch completion handler, whether the local version is stamped. It is null once the queue is
    /// exhausted.
    /// </summary>
    private UpdateItem updatingItem;
    private string remainingTimeString = "calculating time...";
    private string msgString = "Downloading...";
    /// <summary>
    /// Starts just below zero so that a first progress report of exactly 0 differs from it at the
    /// equality check in OnUpdateProgressForDownload and still triggers a refresh.
    /// </summary>
    private float updateProgressValue = -0.001f;

    /// <summary>
    /// Restored into msgString and remainingTimeString when Retry is clicked.
    /// </summary>
    const string defaultMsg = "Downloading...";
    const string defaultSubMsg = "calculating time...";

    // UI Components
    private UILabel msgLabel, remainingTimeLabel;
    private UIProgressBar progressBar;
    private UIScrollView m_releaseNoteScrollView;
    private UIButton updatingBtn;
    private UILabel updatingBtnLabel;

    // Stopwatch to show remaing time for download
    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

    // Local Data Variable
    VersionInfoForServer serverVersion;
    /// <summary>
    /// Null when no local version info exists, a case that queues a full all-in-one install.
    /// </summary>
    VersionInfoForClient localVersion;

    // synchronized flags
    bool isReadyToCheckVersionInfo = false; // all in one
    /// <summary>
    /// Set once the queue has been built, so the version comparison in Update runs only once per
    /// attempt; isReadyToCheckVersionInfo holds it back until the network side is valid.
    /// </summary>
    bool isCheckedVersionInfo = false; // all in one
    /// <summary>
    /// updateState checks isCompleteUpdate before isAbortWithError, so the Launch state wins if
    /// both are set.
    /// </summary>
    bool isCompleteUpdate = false;
    bool isAbortWithError = false;
    /// <summary>
    /// Raised on quit. Worker success handlers return early when it is set, leaving the stored
    /// version untouched.
    /// </summary>
    bool isTerminated = false;
    /// <summary>
    /// Stopwatch reading in ms at which the current download or install phase began. Remaining-time
    /// estimates measure elapsed time from here.
    /// </summary>
    private long startTime;

    // class object reference
    NetworkRepository networkRepository;
    LocalRepository localRepository;

    /// <summary>
    /// Copies the text and progress fields into the widgets. Once the update is finished or failed,
    /// it re-enables the button's collider, sets its normal state and relabels it Launch or Retry.
    /// It is called only from Update while isNeedUpdateState is set.
    /// </summary>
    private void updateState()
    {
        remainingTimeLabel.text = remainingTimeString;
        msgLabel.text = msgString;
        progressBar.value = updateProgressValue;

        // 업데이트가 끝났다면
        if (isCompleteUpdate)
        {
            updatingBtnLabel.text = "Launch";

            updatingBtn.GetComponent<Collider>().enabled = true;

            updatingBtn.SetState(UIButtonColor.State.Normal, false);

            msgLabel.rightAnchor.absolute = 220;
            updatingBtnLabel.color = Color.white;
        }
        else if (isAbortWithError)
        {
            updatingBtnLabel.text = "Retry";

            updatingBtn.GetComponent<Collider>().enabled = true;

            updatingBtn.SetState(UIButtonColor.State.Normal, false);

            msgLabel.rightAnchor.absolute = 220;
            updatingBtnLabel.color = Color.white;

        }
    }

    /// <summary>
    /// Progress callback for the download phase, which extrapolates remaining time linearly. With
    /// 0.25 done and 60000 ms elapsed since startTime, (0.75 × 60000 / 0.25) / 60000 = 3, giving "3
    /// min left". A result under one minute truncates to 0 and shows "less than 1 min left". Below
    /// 0.01 no estimate is computed.
    /// </summary>
    private void OnUpdateProgressForDownload(float percentage)
    {
        // NaN reports are dropped so they never reach the bar or the division below.
        if (float.IsNaN(percentage))
        {
            return;
        }

        if (percentage < 0.01f)
        {
            remainingTimeString = "calculating time...";
        }
        else
        {
            int estiminateRemaingTime = (int)(((1.0f - percentage) * (sw.ElapsedMilliseconds - startTime) / percentage) / (1000f * 60f));

            if (estiminateRemaingTime == 0)
            {
                remainingTimeString = "less than 1 min left";
            }
            else
            {
                remainingTimeString = estiminateRemaingTime + " min left";
            }
        }

        // The time string is already updated above, but a repeated percentage does not raise a
        // refresh, so the new text appears only with the next change.
        if (updateProgressValue == percentage)
        {
            return;
        }

        updateProgressValue = percentage;

        isNeedUpdateState = true;
    }

    /// <summary>
    /// Download-complete callback for an all-in-one package. On success it removes old temporary
    /// files, then extracts the archive into the app folder on a new thread; SuccessCb is a local
    /// function that runs when extraction ends. On failure it marks the update aborted.
    /// </summary>
    private void OnCompleteDownloadAllInOne(bool state, string downloadPath)
    {
        if (state)
        {
            StudioLauncherLib.removeOldTmp();

            var unzipWorker = new UnzipWorker(downloadPath, StudioLauncherLib.AppFolderPath, SuccessCb, true);

            // Restarts the clock so the install estimate ignores time spent downloading.
            startTime = sw.ElapsedMilliseconds;

            // Uses the same remaining-time estimate as the download phase, with the message
            // switched to Installing.
            unzipWorker.onProgressChanged += (percentage) => {
                if (float.IsNaN(percentage))
                {
                    return;
                }

                updateProgressValue = percentage;

                msgString = "Installing...";

                if (percentage < 0.01f)
                {
                    remainingTimeString = "calculating time...";
                }
                else
                {
                    int estiminateRemaingTime = (int)(((1.0f - percentage) * (sw.ElapsedMilliseconds - startTime) / percentage) / (1000f * 60f));

                    if (estiminateRemaingTime == 0)
                    {
                        remainingTimeString = "less than 1 min left";
                    }
                    else
                    {
                        remainingTimeString = estiminateRemaingTime + " min left";
                    }
                }

                isNeedUpdateState = true;
            };

            Thread myThread = new Thread(new ThreadStart(unzipWorker.doWork));
            myThread.Start();

            // Extraction result handler. After quit it does nothing; on failure it flags the
            // abort. On success it sets executable permissions (errors are only logged), records
            // the server's all-in-one version as both allInOneVersion and version, saves, and
            // moves to the next queued item.
            void SuccessCb(bool isSuccess)
            {
                if (isTerminated)
                {
                    return;
                }

                if (!isSuccess)
                {
                    isAbortWithError = true;
                    msgString = "Unknown Error";
                    remainingTimeString = "Updating is aborted";
                    isNeedUpdateState = true;
                    return;
                }

                try
                {
                    StudioLauncherLib.changePermissionOfExecutable();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log(e);
                }


                // localVersion is null on a fresh install, so it is loaded before being stamped.
                if (localVersion == null)
                {
                    localVersion = localRepository.getVersionInfo();
                }

                localVersion.allInOneVersion = serverVersion.allInOneVersion;
                localVersion.version = serverVersion.allInOneVersion;

                localRepository.UpdateVersionInfo(localVersion);

                // Re-read after saving so later patch steps modify the stored copy.
                localVersion = localRepository.getVersionInfo();

                updateProgressValue = 1.0f;

                updateUpdatingItem();
            }
        }
        else
        {
            isAbortWithError = true;
            msgString = "Unknown Error";
            remainingTimeString = "Updating is aborted";
        }

        isNeedUpdateState = true;
    }

    /// <summary>
    /// Download-complete callback for a data patch. On success a PatchWorker applies the download
    /// to the app folder on a new thread. Its completion handler stamps the patch's version, saves
    /// and starts the next item. Failures set the abort state, and a failed patch also sends an
    /// exception log.
    /// </summary>
    private void OnCompleteDownloadUpdatingData(bool state, string downloadPath)
    {
        if (state)
        {
            PatchWorker patchWorker = new PatchWorker(
                downloadPath, 
                StudioLauncherLib.AppFolderPath,
                success => {
                    if (isTerminated)
                    {
                        return;
                    }

                    if (!success)
                    {
                        isAbortWithError = true;
                        msgString = "Unknown Error";
                        remainingTimeString = "Updating is aborted";
                        isNeedUpdateState = true;
                        EventTrackingHelper.Instance.sendExceptionLog();
                        return;
                    }

                    try
                    {
                        StudioLauncherLib.changePermissionOfExecutable();
                    }
                    catch (Exception)
                    {
                    }

                    // The version is stamped only for DataPatch items; other types still save
                    // localVersion unchanged before continuing.
                    if (updatingItem.updateItemType == UpdateItemT.DataPatch)
                    {

                        // Relies on localVersion being loaded: Update reads it before queueing,
                        // and an all-in-one step earlier in the queue reloads it after saving.
                        localVersion.version = updatingItem.versionDate;
                        localVersion.lastlyUpdated = localVersion.version;
                    }

                    localRepository.UpdateVersionInfo(localVersion);

                    updateProgressValue = 1.0f;

                    updateUpdatingItem();
                });

            startTime = sw.ElapsedMilliseconds;

            // The message is set before the NaN check, so even a NaN report switches it to
            // Updating.
            patchWorker.onProgressChanged += (percentage) => {
                msgString = "Updating...";
                                
                if (float.IsNaN(percentage))
                {
                    return;
                }

                updateProgressValue = percentage;

                if (percentage < 0.01f)
                {
                    remainingTimeString = "calculating time...";
                }
                else
                {
                    int estiminateRemaingTime = (int)(((1.0f - percentage) * (sw.ElapsedMilliseconds - startTime) / percentage) / (1000f * 60f));

                    if(estiminateRemaingTime == 0)
                    {
                        remainingTimeString = "less than 1 min left";
                    }
                    else 
                    {
                        remainingTimeString = estiminateRemaingTime + " min left";
                    }
                }



                isNeedUpdateState = true;
            };

            Thread myThread = new Thread(new ThreadStart(patchWorker.doWork));          
            myThread.Start();

        }
        else
        {
            isAbortWithError = true;
            msgString = "Unknown Error";
            remainingTimeString = "Updating is aborted";
        }

        // Raised on both paths so the next Update shows either the new phase or the error.
        isNeedUpdateState = true;
    }

    /**
     * 맨 처음에는 all in one
     * 그 다음에는 data patch 로 진행
     */
    private void updateUpdatingItem()
    {
        // Advances the queue. With nothing left, it shows the current version and marks the update
        // complete. Otherwise it removes the front item and starts its download, whose completion
        // callback continues the chain.
        isNeedUpdateState = true;
        if (updateWaitingList.Count == 0)
        {
            updatingItem = null;
            // 업데이트 끝
            msgString = "Current Version: " + localVersion.version.ToString();
            remainingTimeString = "";
            isCompleteUpdate = true;
            isNeedUpdateState = true;
            return;
        }

        updatingItem = updateWaitingList[0];
        updateWaitingList.RemoveAt(0);

        switch (updatingItem.updateItemType)
        {
            case UpdateItemT.AllInOne:
                networkRepository.downloadAllInOne(updatingItem.versionDate, OnUpdateProgressForDownload, OnCompleteDownloadAllInOne);
                break;
            case UpdateItemT.DataPatch:
                networkRepository.downloadPatch(updatingItem.versionDate, OnUpdateProgressForDownload, OnCompleteDownloadUpdatingData);
                break;
        }

        // The clock restarts after the download is requested, so the first download estimate is
        // measured from here.
        startTime = sw.ElapsedMilliseconds;
    }

    /// <summary>
    /// Button handler. After an error it resets the flags and the queue, so the next Update
    /// re-reads version info and rebuilds the queue; the button stays disabled until that attempt
    /// ends. Otherwise it launches the app, passing true when patcherUpdate.zip exists in the app
    /// folder.
    /// </summary>
    private void OnClickLaunch()
    {
        if(isAbortWithError)
        {
            isAbortWithError = false;
            updateWaitingList.Clear();
            isReadyToCheckVersionInfo = false; // all in one
            isCheckedVersionInfo = false; // all in one
            isCompleteUpdate = false;
            isAbortWithError = false;
            isTerminated = false;
            init();

            updatingBtn.GetComponent<Collider>().enabled = false;

            updatingBtn.SetState(UIButtonColor.State.Disabled, false);

            remainingTimeString = defaultSubMsg;
            msgString = defaultMsg;

            updatingBtnLabel.text = "Updating";

            return;
        }

        if (System.IO.File.Exists(StudioLauncherLib.AppFolderPath + "patcherUpdate.zip"))
        {
            StudioLauncherLib.Launch(true);
        }
        else
        {
            StudioLauncherLib.Launch(false);
        }


    }

    /// <summary>
    /// Disables the button and requests a refresh. Shared by Start and the retry path.
    /// </summary>
    private void init()
    {
        isNeedUpdateState = true;
        updatingBtn.SetState(UIButtonColor.State.Disabled, false);
    }

    /// <summary>
    /// Resolves widgets by fixed child paths under Contents. Unity's Find returns null for a
    /// missing child, so a renamed object fails here with a null reference. Also wires the button
    /// click to OnClickLaunch.
    /// </summary>
    private void getChildComponents()
    {
        Transform contents = transform.Find("Contents");

        Transform progressBox = contents.Find("ProgressBox");

        progressBar = progressBox.Find("ProgressBar").GetComponent<UIProgressBar>();
        remainingTimeLabel = progressBox.transform.Find("RemainingTimeLabel").GetComponent<UILabel>();
        msgLabel = progressBox.transform.Find("MsgLabel").GetComponent<UILabel>();

        m_releaseNoteScrollView = contents.Find("ReleaseNoteArea").Find("ScrollView").GetComponent<UIScrollView>();

        updatingBtn = contents.Find("Updating").GetComponent<UIButton>();
        updatingBtnLabel = contents.Find("Label").GetComponent<UILabel>();

        EventDelegate.Add(updatingBtn.onClick, OnClickLaunch);

    }


    private void Awake()
    {
        // Fixes the window at 480 by 480, not full screen, before Start runs.
        Screen.SetResolution(480, 480, false);
    }

    /// <summary>
    /// Order matters here. Widgets must be resolved before the panel is disabled and before init
    /// touches the button, and the repositories must be fetched before Update first reads them.
    /// </summary>
    void Start()
    {
        // Occurred when the screen is resized after th game is loading
        // 상하가 짤린 후에 이 스크립트가 참조되어서 DrawCalls가 증가했던 것이다.
        UICamera.onScreenResize += () =>
        {
            // The release-note panel stays disabled until a screen resize event turns it back on.
            m_releaseNoteScrollView.transform.GetComponent<UIPanel>().enabled = true;
        };

        getChildComponents();

        m_releaseNoteScrollView.transform.GetComponent<UIPanel>().enabled = false;

        networkRepository = NetworkRepository.Instance;
        localRepository = LocalRepository.Instance;

        init();

    }

    /// <summary>
    /// Dirty flag set by callbacks and consumed in Update, which clears it before calling
    /// updateState.
    /// </summary>
    private bool isNeedUpdateState = false;

    /// <summary>
    /// Per-frame driver. Until the network repository has valid version info, it only reloads the
    /// local version and refreshes the UI. The first frame after that builds the queue once and
    /// starts the first item. Every frame ends by applying any pending UI change.
    /// </summary>
    private void Update()
    {
        if (!isReadyToCheckVersionInfo && networkRepository.IsVersionInfoValid)
        {
            isReadyToCheckVersionInfo = true;

            isNeedUpdateState = true;
        }

        if (!isReadyToCheckVersionInfo)
        {
            localVersion = localRepository.getVersionInfo();

            if (isNeedUpdateState)
            {

                isNeedUpdateState = false;
                updateState();
            }

            return;
        }

        if (!isCheckedVersionInfo)
        {
            serverVersion = networkRepository.getVersionInfo();
            localVersion = localRepository.getVersionInfo();

            // With no local version but server info present, it queues the all-in-one package at
            // the server's all-in-one version, then every data patch newer than it, each with its
            // release notes. If both versions are null, nothing is queued.
            if (localVersion == null && serverVersion != null) // 이경우는 업데이트.. : 100% all in one.. ?
            {
                UpdateItem tmp = new UpdateItem();
                tmp.updateItemType = UpdateItemT.AllInOne;
                tmp.versionDate = serverVersion.VersionOfAllInOne;
                updateWaitingList.Add(tmp);

                addPatchInfoToTextList(tmp.versionDate);

                foreach (Version_Date item in serverVersion.getNewVersionDates(serverVersion.VersionOfAllInOne))
                {
                    tmp = new UpdateItem();
                    tmp.updateItemType = UpdateItemT.DataPatch;
                    tmp.versionDate = item;
                    updateWaitingList.Add(tmp);

                    addPatchInfoToTextList(item);
                }
            }
            else if (serverVersion != null)// 이제 다운로드 까지 다 체크
            {
                // When the server rejects the local version, the app is reinstalled the same way
                // as when the local version is missing.
                if (!serverVersion.isMyVersionIsValid(localVersion.version)) // all in one 버전이 맞지 않는경우 ( 맨처음 꺼였기 떄문에 검증할 필요는 없음 서버에서 검증되었기 때문에 )
                {
                    UpdateItem tmp = new UpdateItem();
                    tmp.updateItemType = UpdateItemT.AllInOne;
                    tmp.versionDate = serverVersion.VersionOfAllInOne;
                    updateWaitingList.Add(tmp);

                    addPatchInfoToTextList(tmp.versionDate);

                    foreach (Version_Date item in serverVersion.getNewVersionDates(serverVersion.VersionOfAllInOne))
                    {
                        tmp = new UpdateItem();
                        tmp.updateItemType = UpdateItemT.DataPatch;
                        tmp.versionDate = item;
                        updateWaitingList.Add(tmp);

                        addPatchInfoToTextList(item);
                    }
                }
                else // all in one 버전은 맞는 경우.. 업데이트 되지 않거나 일부만 되었음..
                {
                    // When the local version is accepted, only patches newer than it are queued;
                    // an empty result completes the update at once.
                    foreach (Version_Date item in serverVersion.getNewVersionDates(localVersion.version))
                    {
                        UpdateItem tmp = new UpdateItem();
                        tmp.updateItemType = UpdateItemT.DataPatch;
                        tmp.versionDate = item;
                        updateWaitingList.Add(tmp);

                        addPatchInfoToTextList(item);
                    }
                }
            }

            isCheckedVersionInfo = true;
            isNeedUpdateState = true;
            updateUpdatingItem();
        }

        if (isNeedUpdateState)
        {
            isNeedUpdateState = false;
            updateState();
        }
    }

    // section, item
    private void addItemToReleaseNote(
        string prefabName, 
        string text, 
        Vector3 basePosition,
        ref float yDiff)
    {
        // Places one prefab label under the scroll view at basePosition plus yDiff, then moves
        // yDiff down by the label's height plus 3. "Item" labels are indented 15. For a label 20
        // high, yDiff drops by 23, so the next label sits directly below.
        const float yGap = 3f;
        float xGap = prefabName.Equals("Item") ? 15f : 0f;
        UILabel thisLabel = (Instantiate(Resources.Load(prefabName)) as GameObject).GetComponent<UILabel>();
        thisLabel.text = text;
        thisLabel.transform.SetParent(m_releaseNoteScrollView.transform);
        thisLabel.transform.localScale = Vector3.one;
        thisLabel.transform.localPosition = basePosition + new Vector3(xGap, yDiff, 0);

        yDiff -= (thisLabel.height + yGap);
    }

    // UIScrollView에서 맨 처음에 뿌려지도록 해줌
    private void addPatchInfoToTextList(Version_Date versionDate)
    {
        // Starts below the scroll view's current content by taking its bounds height, so each
        // version's notes append under earlier ones. x starts at -240 + 20 = -220 from the view's
        // centre. Headings are singular or plural by count, and empty categories are skipped.
        float yDiffOfEachInfo = 0;
        yDiffOfEachInfo -= m_releaseNoteScrollView.bounds.size.y;

        float scrollViewWidth = 480; // 너비는 스크롤 뷰와 상관없이 

        float xGap = 20f;

        Vector3 basePosition = Vector3.zero + new Vector3(-scrollViewWidth / 2 + xGap, 0f, 0f);

        string section;

        section = "\nVersion " + versionDate.ToString() + " Release Notes";
        addItemToReleaseNote("Version", section, basePosition, ref yDiffOfEachInfo);

        if (versionDate.FeatureInfos.Count != 0)
        {
            section = (versionDate.FeatureInfos.Count > 1) ? "Features" : "Feature";
            addItemToReleaseNote("Section", section, basePosition, ref yDiffOfEachInfo);

            foreach (string item in versionDate.FeatureInfos)
            {
                addItemToReleaseNote("Item", item, basePosition, ref yDiffOfEachInfo);
            }
        }

        if (versionDate.BugInfos.Count != 0)
        {
            section = (versionDate.BugInfos.Count > 1) ? "Bug Fixes" : "Bug Fix";
            addItemToReleaseNote("Section", section, basePosition, ref yDiffOfEachInfo);

            foreach (string item in versionDate.BugInfos)
            {
                addItemToReleaseNote("Item", item, basePosition, ref yDiffOfEachInfo);
            }
        }

        if (versionDate.ImprovementInfos.Count != 0)
        {
            section = (versionDate.ImprovementInfos.Count > 1) ? "Improvements" : "Improvement";
            addItemToReleaseNote("Section", section, basePosition, ref yDiffOfEachInfo);

            foreach (string item in versionDate.ImprovementInfos)
            {
                addItemToReleaseNote("Item", item, basePosition, ref yDiffOfEachInfo);
            }
        }
        // Lets the scroll view recompute its position against the newly added labels.
        m_releaseNoteScrollView.UpdatePosition();
        m_releaseNoteScrollView.ResetPosition();

    }

    /// <summary>
    /// On quit, flags termination so worker handlers skip saving, and tells the network repository
    /// to stop.
    /// </summary>
    private void OnApplicationQuit()
    {
        isTerminated = true;
        networkRepository.Terminate();
    }

}
