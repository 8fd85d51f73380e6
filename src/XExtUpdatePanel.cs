/*
 * Drives a modal update dialog whose mode is picked by the string passed to Open. Each Open hides
 * all four buttons, sets the title and panel depth, then shows only the text and button that mode
 * needs. Awake must run first, since it finds the child buttons and labels and wires their click
 * handlers. OK either installs the package whose path installApk mode stored, or sets mobile-data
 * consent on the update singleton and closes. Retry closes and then runs the delegate from
 * SetupRetryClickDelegate, or the launcher's TryUpdate when none is set.
 */
using UnityEngine;

public class XExtUpdatePanel : MonoBehaviour
{
	public delegate void UpdatePanelClickDelegate();

	private GameObject mOkBtn;
	private GameObject mRetryBtn;
	private GameObject mGotoBtn;
	private GameObject mRebootBtn;
	private UILabel mContent;
	private UILabel mTitle;
	private string mUrl;
	private string mApkPath;
	
	private UpdatePanelClickDelegate mOnRetryClick;
	
	void Awake()
	{
		Transform trans = this.transform;
		
		mOkBtn = trans.Find("Msg/OkBtn").gameObject;
		UIEventListener.Get(mOkBtn).onClick = this.OnOkBtnClick;

		mRetryBtn = trans.Find("Msg/RetryBtn").gameObject;
		UIEventListener.Get(mRetryBtn).onClick = this.OnRetryBtnClick;

		mGotoBtn = trans.Find("Msg/GotoBtn").gameObject;
		UIEventListener.Get(mGotoBtn).onClick = this.OnGotoBtnClick;
		
		mRebootBtn = trans.Find("Msg/RebootBtn").gameObject;
		UIEventListener.Get(mRebootBtn).onClick = this.OnRebootBtnClick;

		Transform contentTF = trans.Find("Msg/content");
		mContent = contentTF.GetComponent<UILabel>();

		mTitle = trans.Find("Msg/title/Label").GetComponent<UILabel>();
	}
	

	public void Open(string openType, string message, string url)
	{
		this.gameObject.SetActive(true);


		mOkBtn.SetActive(false);
		mRetryBtn.SetActive(false);
		mGotoBtn.SetActive(false);
		mRebootBtn.SetActive(false);
		// Cleared on every open so that an OK click in update mode does not reinstall a package
		// stored by an earlier installApk open.
		mApkPath = null;

		mTitle.text = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_9");

		UIPanel panel = this.GetComponent<UIPanel>();
	
		panel.depth = 10;

		if (openType == "update")
		{	
			mOkBtn.SetActive(true);
			mContent.text = string.Format(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_1"), (string.IsNullOrEmpty(message) ? string.Empty : message) );
            
            XExtReportManager.OnUpdateShow(
            	XResUpdate.Inst.CurrentVersion,
            	XResUpdate.Inst.ServerNewerVersion);
		}
		else if (openType == "retry")
		{
			mContent.text = message;
			mRetryBtn.SetActive(true);
		}
		else if (openType == "failed")
		{
			mContent.text = message;
			mRetryBtn.SetActive(true);
		}
		else if (openType == "expire")
		{
			// Kept for the Goto handler; the button stays hidden when the URL is empty, so OpenURL
			// is only reachable with a non-empty value.
			mUrl = url;
			mContent.text = message;
			
			if (!string.IsNullOrEmpty(url))
			{
				mGotoBtn.SetActive(true);	
			}
		}
		else if (openType =="reboot")
		{
			mContent.text = message;
			mRebootBtn.SetActive(true);
		}
		else if (openType =="installApk")
		{
			mApkPath = message;
			mContent.text = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_11");
			mOkBtn.SetActive(true);
		}
	}

	public void Close()
	{
		this.gameObject.SetActive(false);
	}

	private void OnOkBtnClick(GameObject go)
	{
		if (!string.IsNullOrEmpty(mApkPath))
		{           
			XResUpdate.InstallApk(mApkPath);
		}
		else
		{
            // The download coroutine polls this flag while off Wi-Fi, so setting it lets the
            // paused download continue.
            XResUpdate.Inst.mUpdateMark = true;
			XExtReportManager.OnCheckVersionUpdateConfirmed(
				XResUpdate.Inst.CurrentVersion,
				XResUpdate.Inst.ServerNewerVersion);
			this.Close();
		}
	}

	private void OnRetryBtnClick(GameObject go)
	{
		this.Close();

		if (mOnRetryClick == null)
		{
			XLauncher.Inst.TryUpdate();
		}
		else
		{
			mOnRetryClick();
		}

	}

	private void OnGotoBtnClick(GameObject go)
	{
		Application.OpenURL(mUrl);
	}

	private void OnRebootBtnClick(GameObject go)
	{
	}

	public void SetupRetryClickDelegate(UpdatePanelClickDelegate d)
	{
		mOnRetryClick = new UpdatePanelClickDelegate(d);
	}
}
