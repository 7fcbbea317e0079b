/*
 * A Unity window that drives PatchDataBuilder. On its first Update it loads the version info and
 * shows the old and new versions. The Build button starts the background build. Builder callbacks
 * only store values and set isNeedUpdateUI, and Update copies them into the labels and progress
 * bar on the main thread.
 */
using UnityEngine;

public class PatchDataBuilderUI : MonoBehaviour {
	/// <summary>
	/// Starts true so the first Update draws the placeholder texts.
	/// </summary>
	private bool isNeedUpdateUI = true;
	private PatchDataBuilder patchDataBuilder = new PatchDataBuilder();
	private string progressString = "Checking...";
	private string versionString = "Version: Checking...";
	private float percentage;
	private bool isCompleted;
	private bool isLoadedVersionInfo;
	public static PatchDataBuilderUI Current;

	private UILabel versionLabel;
	private UIButton buildButton;
	private UIProgressBar progressBar;
	private UILabel progressBarLabel;

	private void updateUI() {
		versionLabel.text = versionString;
		progressBar.value = percentage;
		progressBarLabel.text = progressString;
	}

	/// <summary>
	/// The button is not re-enabled anywhere in this class, so one build can run per session.
	/// </summary>
	private void OnClickBuild() {
		buildButton.enabled = false;
		buildButton.SetState (UIButtonColor.State.Disabled, false);
		patchDataBuilder.buildPatchData ();
	}

	private void initEventHandler() {
		EventDelegate.Add (buildButton.onClick, new EventDelegate.Callback(OnClickBuild));

		patchDataBuilder.onChangedProgress += (string text, float percent) => {
			percentage = percent;
			progressString = text;
			isNeedUpdateUI = true;
		}; 

		patchDataBuilder.onChangedScanProgress += (float percent) => {
			percentage = percent;
			isNeedUpdateUI = true;
		}; 

		patchDataBuilder.onCompleted += () => {
			isCompleted = true;
			versionString = "Version: "+patchDataBuilder.NewVersionInfo.version;
			isNeedUpdateUI = true;

		};
	}

	private void getChildComponents() {
		Transform contents = transform.Find ("Contents");
		versionLabel = contents.Find ("Version").GetComponent<UILabel>();
		buildButton = contents.Find ("Build").GetComponent<UIButton>();
		progressBar = contents.Find ("ProgressBar").GetComponent<UIProgressBar>();
		progressBarLabel = progressBar.transform.Find ("Label").GetComponent<UILabel> ();
	}

	// Use this for initialization
	void Start () {
		Current = this;
		Screen.SetResolution (480, 260, false);
		getChildComponents ();
		initEventHandler ();
	}

    private void OnDestroy()
    {
		// Makes the build thread stop at its next check instead of continuing after the window is
		// gone.
		patchDataBuilder.IsTerminated = true;
        Current = null;
    }
    // Update is called once per frame
    void Update () {
		if (isNeedUpdateUI) {
			isNeedUpdateUI = false;
			updateUI ();
		}

		// Runs inside Update rather than Start, after the placeholder texts have been drawn; the
		// version text appears on the next frame.
		if (!isLoadedVersionInfo) {
			isLoadedVersionInfo = true;
			patchDataBuilder.loadVersionInfo ();
			versionString = "Version: "+patchDataBuilder.OldVersionInfo.version+" -> "+patchDataBuilder.NewVersionInfo.version;
			isNeedUpdateUI = true;
		}
	}


}
