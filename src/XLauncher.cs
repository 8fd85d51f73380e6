using UnityEngine;
using System.IO;
using System.Diagnostics;
using System;
using System.Text;
using System.Collections.Generic;
using LitJson;

public class XLauncher : MonoBehaviour
{
	public XExtLostPath mLostPath = null;
	public XExtUIManager mUIManager = null;
    public XAndroidDllLoader mDllLoader = null;
	public XExtLogo mExtLogo = null;
	
    public XExtUIState mExtLoadingState = null;
    public XExtLoading mExtLoading = null;

	public XExtRemoteSetting mRemoteSetting = null;
	public XExtReportManager mRemoteManager = null; 
    public XResUpdate mResUpdate = null;
   
    public XExtUIState mExtUpdatePanelState = null;
    public XExtUpdatePanel mExtUpdatePanel = null;

    public XExtTextIndexSetting mExtTextIndexSetting = null;

    public XScreenMask mScreenMask;

	private bool mNeedUpdate;
	private bool mTryUpdateEnd;
	private bool mDownloadFinished;

	private enum XLauncherState
	{
		eState_Preload,
		eState_Wait,
		eState_WaitLogoEnd,		
        eState_Download,
		eState_LoadDll,
		eState_WaitDllInit,
		eState_End,
		eState_Total,
	}

	private XLauncherState mState;
	private OnExtVoidCallbackHandler[] mStateFuncs = new OnExtVoidCallbackHandler[(int)XLauncherState.eState_Total];

	private static XLauncher mInstance = null;
    
    public XExtLoading ExtLoading
    {
    	get{
    		if(mExtLoadingState != null && mExtLoadingState.mUI != null && mExtLoading == null)
    		{
    			mExtLoading = mExtLoadingState.mUI.AddComponent<XExtLoading>();
    			mExtLoading.Load();
    		}
    		return mExtLoading;
    	}
    }
    
    public XExtUpdatePanel ExtUpdatePanel
    {
    	get{
    		if(mExtUpdatePanelState != null && mExtUpdatePanelState.mUI != null && mExtUpdatePanel == null)
    		{
    			mExtUpdatePanel = mExtUpdatePanelState.mUI.AddComponent<XExtUpdatePanel>();
    		}
    		return mExtUpdatePanel;
    	}
    }



	public static XLauncher Inst
	{
		get
		{
			if (mInstance == null)
			{
			    GameObject main_go = GameObject.Find("Main");
			    mInstance = main_go.GetComponent<XLauncher>();	
			}
		
			return mInstance;
		}
	}
	
	void Start()
	{	
        Application.logMessageReceived += OnHandleUnityLog;
        XExtCompatibilityProxy.Inst.IsWifiConnected();
        gameObject.AddComponent<HideAndroidButtons>();
		ModuleSetup();
		mNeedUpdate = false;
   		mState = XLauncherState.eState_Preload;
		mStateFuncs[(int)XLauncherState.eState_Preload] = this.Preload;
		mStateFuncs[(int)XLauncherState.eState_Wait] = this.Wait;
		mStateFuncs[(int)XLauncherState.eState_WaitLogoEnd] = this.WaitLogoEnd;
		mStateFuncs[(int)XLauncherState.eState_Download] = this.Download;
		mStateFuncs[(int)XLauncherState.eState_LoadDll] = this.LoadDll;
		mStateFuncs[(int)XLauncherState.eState_WaitDllInit] = this.WaitDllInit;
		mStateFuncs[(int)XLauncherState.eState_End] = this.End;
	}

    private void OnDisable()
    {
        ModuleClear();
    }
	
	void ModuleSetup()
	{
		mLostPath = new XExtLostPath();

		mLostPath.MakePath();

		mResUpdate = XResUpdate.Inst;
		mResUpdate.Setup();
		XResUpdate.Inst.TryCleanupUpdateFiles();

        mExtTextIndexSetting = XExtTextIndexSetting.Inst;

		GameObject uiroot = GameObject.Find("UIRoot");
		Transform logo_tr = uiroot.transform.Find("PanelRoot/Center/ExtLogo");
		mExtLogo = logo_tr.gameObject.AddComponent<XExtLogo>();
		mExtLogo.mState = XExtLogo.XExtLogoState.eState_Wait;

        mDllLoader = gameObject.AddComponent<XAndroidDllLoader>();

		mUIManager = XExtUIManager.Inst;
		mUIManager.Load();

		mRemoteSetting = XExtRemoteSetting.Inst;
		mRemoteSetting.Load();

		mRemoteManager = new XExtReportManager();
		mRemoteManager.Setup();

        GameObject obj = GameObject.Find("ScreenMaskCamera");
        mScreenMask = obj.GetComponent<XScreenMask>();
        mScreenMask.LoadScreenMaskTexture();
        mScreenMask.SetActive(false);
	}

	void ModuleClear()
	{
        mHandleLog = false;    

        if(mResUpdate != null)
        {
            mResUpdate.Clear();
            mResUpdate = null;
        }
        
        if(mExtUpdatePanel != null)
        {
        	GameObject.Destroy(mExtUpdatePanel.gameObject);
        	mExtUpdatePanel = null;
        }
        
        if(mExtLoading != null)
        {
        	GameObject.Destroy(mExtLoading.gameObject);
        	mExtLoading = null;
        }

        if (mRemoteManager != null)
        {
            mRemoteManager.Clear();
            mRemoteManager = null;
        }

		if(mRemoteSetting != null)
		{
			mRemoteSetting = null;
		}
		
		if(mUIManager != null)
        {
        	mUIManager.Unload();
            mUIManager = null;
        }
		
		if(mExtLogo != null)
		{
			GameObject.Destroy(mExtLogo.gameObject);
			mExtLogo = null;
		}

		if(XExtLoader.Inst != null)
		{
			XExtLoader.Inst.UnloadAll();
			GameObject.Destroy(XExtLoader.Inst.gameObject);
		}

		mLostPath = null;

        mExtTextIndexSetting = null;

        Resources.UnloadUnusedAssets();
        GC.Collect();
	}

	// Update is called once per frame
	void Update()
	{
		mStateFuncs[(int)mState]();

        if (Time.realtimeSinceStartup - UIEventListener.LastClickTime >= 0.3f)
        {
            UIEventListener.UnlockGlobal(UIEventListener.eLockType.OnClick);
        }
	}

	void Preload()
	{
        if (mUIManager.mIsReady)
        {
            if (mExtLoadingState == null)
                mExtLoadingState = mUIManager.AsyncLoadUI("Loading", false);
            if (mExtUpdatePanelState == null)
                mExtUpdatePanelState = mUIManager.AsyncLoadUI("UpdatePanel", false);
        }
        if (!mExtLogo.mIsReady || !mUIManager.mIsReady ||
        	ExtLoading == null || ExtUpdatePanel == null || 
            !ExtLoading.IsLoadFinished() || !mScreenMask.IsLoadFinished())
        {
            return;
        }

		mState = XLauncherState.eState_Wait;

		TryUpdate();
	}

	void Wait()
	{
		if (!mTryUpdateEnd)
		{
			return;
		}

		mState = XLauncherState.eState_WaitLogoEnd;
		mExtLogo.SetFadeOut();
	}

	void WaitLogoEnd()
	{
		if (!mExtLogo.GetFlag(XExtLogo.XExtLogoState.eState_FadeOut))
		{
			return;
		}
        mScreenMask.SetActive(true);
		mExtLogo.gameObject.SetActive(false);

		if (mNeedUpdate)
		{
			mState = XLauncherState.eState_Download;

			mDownloadFinished = false;
			
			ExtLoading.Open(true, false);
           
			XResUpdate.Inst.DownloadUpdate(OnDowloadFinished);
		}
		else
		{   
        	ExtLoading.Open(false, true);
            
			mState = XLauncherState.eState_LoadDll;
			mDllLoader.Load();
		}
	}

	void Download()
	{
		if (!mDownloadFinished)
		{
			return;
		}

		mState = XLauncherState.eState_LoadDll;
		mDllLoader.Load();
	}

	void LoadDll()
	{
		if (!mDllLoader.IsLoadFinished())
		{
			return;
		}

		
		mState = XLauncherState.eState_WaitDllInit;
	}
    
    private bool isInitDll = false;
    private void initDll()
    {
            mDllLoader.SetClientInitResult(mClientInitResult);
            mDllLoader.ExeDll();
    }
	void WaitDllInit()
	{

	    if (!isInitDll)
	    {
	        isInitDll = true;
            initDll();
	    }

		if (!mDllLoader.CheckExeDllSucceed())
		{
			return;
		}
		
		mState = XLauncherState.eState_End;
		ExtLoading.Close();
	}

	void End()
	{
		if (!mExtLogo.GetFlag(XExtLogo.XExtLogoState.eState_FadeOut))
		{
			return;
		}

		ModuleClear();

		this.enabled = false;
	}

	void RequestClientInit()
	{
		Dictionary<string, string> paramDict = new Dictionary<string, string>();
		paramDict.Add("platform", GetRuntimePlatform().ToLower());
		paramDict.Add("version", XResUpdate.Inst.CurrentVersion.ToString());
		paramDict.Add("bundleversion", XResUpdate.Inst.BundleVersion);
		paramDict.Add("qdname", XExtRemoteSetting.Inst.PlatformName);
		paramDict.Add("step", "ext_init");

		mTryUpdateEnd = false;

		XExtRemoteSetting.RequestRemote("client_init", paramDict, this.OnRequestRemote);
	}
    
    private int mRetry = 0;
	public void TryUpdate()
	{
        if(mRetry % 2 == 0)
        {
            mExtLogo.UpdateLabel(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_5"));
        }
        else
        {
            mExtLogo.UpdateLabel(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_6"));
        }
        
		RequestClientInit();
	}
    
    private string mClientInitResult;
    private void OnRequestRemote(bool succeed, string result)
	{
		if (succeed)
		{   
            //if gate redirect,send request to redirect route here

            JsonData jd = JsonMapper.ToObject(result);
            if (jd.Keys.Contains("route"))
            {
                UnityEngine.Debug.Log(string.Format("Gate redirect to: {0}({1})", jd["name"], jd["route"]));
                //save remote route here
                XExtRemoteSetting.Inst.GateUrl = jd["route"].ToString();
                
                if (jd.Keys.Contains("renamePlatform"))
                {
                     XExtRemoteSetting.Inst.PlatformName = jd["renamePlatform"].ToString();
                }
                
                RequestClientInit();
                return;
            }
            
            mClientInitResult = XExtRemoteSetting.Inst.Init(result);
#if UNITY_ANDROID
            // The crash logs can only be sent once client_init has given the report URL.
            XExtCompatibilityProxy.Inst.ReportCrashLogFile();
#endif

			XExtReportManager.OnLauchGame();

			WriteFirstOpenGame();

		 	XExtReportManager.OnDownloadNoticeSucceed();

			XResUpdate.Inst.ServerNewerVersion = XExtRemoteSetting.Inst.UpdateVersion;

			XResUpdate.UpdateUrl = XExtRemoteSetting.Inst.UpdateUrl;
            
            mExtLogo.HideLabel();
            
			XResUpdate.Inst.TryUpdate(delegate(bool bSuccess, string errorInfo) {
  				mTryUpdateEnd = true;
                mNeedUpdate = bSuccess;
			});
		}
		else
		{
			XExtReportManager.OnDownloadNoticeFail();

            result = string.Format("{0} ({1})", result, XExtRemoteSetting.Inst.GateUrl);
			
            if(mRetry % 2 == 0)
            {
                mRetry++;
                TryUpdate();
            }
            else
            {
                mRetry++;
                
                UnityEngine.Debug.LogError(result);
                string message = string.Empty;

                if (result.Contains("failed connect"))
                {
                    message = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_7", string.Empty);
                }
                else if (result.Contains("resolve"))
                {
                    message = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_8", string.Empty);
                }
                else
                {
                    message = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_2", string.Empty);
                }
                
                ExtUpdatePanel.Open("retry", message, string.Empty);          
			}
		}           
	}
    
    void DownloadFailedRetry()
    {
        XResUpdate.Inst.DownloadUpdate(OnDowloadFinished);
    }
    
    private void OnDowloadFinished(bool succeed, string result)
	{
		if (succeed)
		{
			mDownloadFinished = true;
		}
		else
		{
			ExtUpdatePanel.SetupRetryClickDelegate(DownloadFailedRetry);

			ExtUpdatePanel.Open("failed", result, string.Empty);
		}
    }

	public static string GetRuntimePlatform()
	{
		string str_platform = null;
	
		switch (Application.platform)
		{
		case RuntimePlatform.WindowsPlayer:
		{ 
			str_platform = "Windows";
			break;
		}
		case RuntimePlatform.OSXPlayer:
		{
			str_platform = "Mac";
			break;
		}
		case RuntimePlatform.Android:
        {
            str_platform = "Android";
            break;
        }
		case RuntimePlatform.IPhonePlayer:
		{
			str_platform = "iOS";
			break;
		}
		default:
		{
			UnityEngine.Debug.LogError("not supported");
			break;
		}
		}
	
		return str_platform;
	}
	
    public static int GetUnifiedQdCode()
    {
        return (GetMainQdCode() * 1000000 + GetSubQdCode());
    }

	public static int GetMainQdCode()
	{
		return XExtRemoteSetting.GetMainQdCode();
	}

	public static int GetSubQdCode()
	{
		return XExtRemoteSetting.GetSubQdCode();
	}

	public static string GetNodePath(Transform node, Transform root = null)
	{
		string path = node.name;

		// root不包括在跟路径里
		while (node.parent != root)
		{
			path = node.parent.name + "/" + path;
			node = node.parent;
		}

		// 全局路径
		if (root != null)
		{
			path = root.name + "/" + path;
		}

		return path;
	}

	public static void CreatePathIfNeed(string path)
	{
		if (Directory.Exists(path) == false)
		{
			Directory.CreateDirectory(path);
		}
	}

	private static readonly DateTime mStartTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
	
	public static uint GetTime()
	{
		return (uint)(DateTime.Now - mStartTime).TotalSeconds;
	}

	public static bool IsFirstOpenGame()
	{
		string file_path = Inst.mLostPath.mDocumentPath_NoPrefix + "first_time.log";

		return !File.Exists(file_path);
	}

	public static void WriteFirstOpenGame()
	{
        XExtCompatibilityProxy.Inst.PersistentDataPathWriteByte(Inst.mLostPath.mDocumentPath_NoPrefix + "first_time.log", 1); 
	}



	public static uint ReadStartGameDuration()
	{
        
		string file_path = Inst.mLostPath.mDocumentPath_NoPrefix + "start_game_duration.log";

		if (File.Exists(file_path) == false)
		{
			return 0;
		}
        
        byte[] data = XExtCompatibilityProxy.Inst.PersistentDataPathReadData(file_path);

		if(data == null) return 0;
        
		string str_time = Encoding.UTF8.GetString(data);
		
		uint time = uint.Parse(str_time);
		
		uint duration = XLauncher.GetTime() - time;
		
		return duration;
	}

	private static bool mHandleLog = true;
	public static void OnHandleUnityLog(string logString, string stackTrace, LogType type)
	{
        
		if (!mHandleLog)
		{
			return;
		}
		
		if(type == LogType.Warning)
		{
			// 警告不记了，开销太大了
			return;
		}
		
		// if not debug
		if (!UnityEngine.Debug.isDebugBuild)
		{
			// 只接受应用间的调用栈信息，不要unity内部信息
			stackTrace = GetStackTrace();
		}
		
		LogToFile("game.log", "<" + type + Time.frameCount + ">" + logString + stackTrace + "\n");
	}

	public static void LogToFile(string logFile, string szMsg, bool append = true )
	{
		string path = GetLogPath(logFile);
		CreatePathIfNeed(Path.GetDirectoryName(path));
		if (append)
		{
			File.AppendAllText(path, szMsg);
		}
		else
		{
			File.WriteAllText(path, szMsg);
		}
	}
	
	public static string GetLogPath(string logFile)
	{
		return string.Format("{0}/logs/{1}", Application.persistentDataPath, logFile);
	}

	public static string GetStackTrace()
	{
		StackTrace st = new StackTrace(true);
		StackFrame[] frames = st.GetFrames();
		
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < frames.Length; i++)
		{
			StackFrame frame = frames[i]; 
			if (frames[i].GetILOffset() == -1)
			{
				// no native code
				break;
			}
			
			sb.AppendFormat("{0}:{1} at {2}:{3}-{4}\n", frame.GetMethod().DeclaringType, frame.GetMethod(), frame.GetFileName(), frame.GetFileLineNumber(), frame.GetFileColumnNumber());
		}
		
		return sb.ToString();
	}
    
    bool HasWriteAccessToFolder(string folderPath)
    {
        try
        {
            string filePath = System.IO.Path.Combine(folderPath, System.IO.Path.GetRandomFileName());
            using (FileStream fs = new FileStream(filePath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
            {
                StreamWriter sw = new StreamWriter(fs);
                sw.Write("1");
            }
            File.Delete(filePath);

            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(ex.Message + "\n" + ex.StackTrace);
            return false;
        }
    }
}
