/*
 * Drives a loading screen: a background image that changes every three seconds, a progress bar
 * that eases toward a target, and a status label. Images come from XExtLoader as singleton loads
 * of random paths taken from XExtLoadingImgConfig, and a new image is shown before the old one is
 * recycled. Open must run before Update, since Setup fills the widget references that Update and
 * SetProgressTips use; Unload or OnDestroy returns the held image.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

#region XExtLoading
public class XExtLoading : MonoBehaviour
{
    private UITexture mBgTexture;
    private UISlider mLoadingProgressBar;
    private UILabel mLoadingStateLabel;
    private UILabel mTipsLabel;
    private Transform mThumb;
    private UITable mDescTable;
    private UILabel mDescTitleLabel;
    private UILabel mDescLabel;
    private UITexture mPicTexture;
    private UITexture mLightTexture;
    private UITexture mLightTexture2;

    private Transform mLoadingNode;
    private XExtLoadResult mLoadingTexture;
    private Transform mTipsAnchor;

    private float mCurProgress;
    private bool mSetup;

    public XExtLoading()
    { }

    /// <summary>
    /// Started on XLauncher so the load keeps running while this screen's object is inactive.
    /// </summary>
    public void Load()
    {
        string path = XExtLoadingImgConfig.Inst.GetRandomImgPath();
        XLauncher.Inst.StartCoroutine(CoLoadLoadingTexture(path));
    }

    /// <summary>
    /// A new texture is accepted only when none is shown yet or the screen is set up. Otherwise, or
    /// once this screen is destroyed, it is returned at once, so a late load after Close or
    /// destroy is dropped.
    /// </summary>
    private IEnumerator CoLoadLoadingTexture(string loadingImgPath)
    {
        Assert(loadingImgPath != null, string.Empty);

        XExtLoadResult newTexture = XExtLoader.Inst.Load(loadingImgPath, XExtType.eExtType_Singleton);
        // A null result, from an empty path or a missing path provider, skips the wait.
        while (newTexture != null && !newTexture.mFinished)
        {
            yield return null;
        }

        // this != null uses Unity's destroyed-object check, so a component destroyed during the
        // wait is detected here.
        if (this != null && (mLoadingTexture == null || mSetup))
        {
            SetBgTexture(newTexture);
        }
        else
        {
            XExtLoader.Inst.Recycle(newTexture);
        }
    }

    /// <summary>
    /// Throws when result is false. An empty log gives the message Assert; otherwise log is
    /// formatted with args, so Assert(false, "{0} missing", "x") throws Assert : x missing.
    /// </summary>
    public static void Assert(bool result, string log, params object[] args)
    {
        if (result)
        {
            return;
        }

        throw new Exception(log == string.Empty ? "Assert" : string.Format("Assert : {0}", string.Format(log, args)));
    }

    //2015-8-10 修改为swap策略，目的为了消除黑屏时间,
    //新的载图成功后，才销毁旧背景的texture，这样在游戏内部就不会有黑屏情况发生
    //不释放旧的bg资源当游戏内回收资源时，如果当时是载据图，就会导致freeze
    private void SetBgTexture(XExtLoadResult newLoadingTexture)
    {
        Transform bgArea = transform.FindChild("Background");
        mBgTexture = bgArea.GetComponent<UITexture>();
        if (mBgTexture == null)
        {
            return;
        }

        // Three cases: a loaded new image is shown and the old one recycled below; a failed new
        // image with an old one showing is returned and the old kept; a failed new image with
        // nothing showing is still stored as the current result.
        if (newLoadingTexture != null && newLoadingTexture.mFinished && newLoadingTexture.mResult != null)
        {
            mBgTexture.mainTexture = (Texture)newLoadingTexture.mResult;
        }
        else if (mLoadingTexture != null)
        {
            // 新图没载成功，保留旧图
            XExtLoader.Inst.Recycle(newLoadingTexture);
            return;
        }

        if (mLoadingTexture != null)
        {
            XExtLoader.Inst.Recycle(mLoadingTexture);
            mLoadingTexture = null;
        }
        mLoadingTexture = newLoadingTexture;
    }

    /// <summary>
    /// Setup runs only while mSetup is false, so after Close or Unload the next Open looks up the
    /// widgets again. Resetting the timestamp keeps time spent closed out of the three-second image
    /// timer.
    /// </summary>
    public void Open(bool showProgress = true, bool showTipsAnchor = false)
    {
        if (!mSetup)
        {
            mSetup = true;
            Setup();
        }

        gameObject.SetActive(true);
        mLoadingNode.gameObject.SetActive(showProgress);
        mTipsAnchor.gameObject.SetActive(showTipsAnchor);

        SetNormalProgress(0f);
        SetProgressTips(string.Empty);

        _lastTimeStamp = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Each child path must exist under this object; a missing one leaves FindChild returning null,
    /// and the GetComponent call then throws.
    /// </summary>
    void Setup()
    {
        Transform trans = transform;

        Transform bgArea = trans.FindChild("Background");
        mBgTexture = bgArea.GetComponent<UITexture>();

        mLoadingNode = trans.FindChild("Loading");
        Transform childNode = trans.FindChild("Loading/LoadingProgress");
        mLoadingProgressBar = childNode.GetComponent<UISlider>();
        mLoadingProgressBar.value = 0f;

        childNode = trans.FindChild("Loading/LoadingStateLabel");
        mLoadingStateLabel = childNode.GetComponent<UILabel>();

        childNode = trans.FindChild("Loading/TipsLabel");
        mTipsLabel = childNode.GetComponent<UILabel>();

        mThumb = trans.FindChild("Loading/LoadingProgress/Thumb");

        mDescTable = trans.FindChild("Description/Table").GetComponent<UITable>();
        mDescTitleLabel = trans.FindChild("Description/Table/Title").GetComponent<UILabel>();
        mDescLabel = trans.FindChild("Description/Table/Desc").GetComponent<UILabel>();

        mPicTexture = trans.FindChild("Picture/Texture").gameObject.GetComponent<UITexture>();
        mLightTexture = trans.FindChild("Picture/Light").gameObject.GetComponent<UITexture>();
        mLightTexture2 = trans.FindChild("Picture/Light2").gameObject.GetComponent<UITexture>();
        mTipsAnchor = trans.FindChild("Anchor/Label");
    }

    public void Unload()
    {
        mSetup = false;

        if (mLoadingTexture != null)
        {
            XExtLoader.Inst.Recycle(mLoadingTexture);
            mLoadingTexture = null;
        }
    }

    public void Close()
    {
        mSetup = false;
        gameObject.SetActive(false);
    }


    void Update()
    {
        // The bar only moves up, at one unit per second of frame time, and stops at mCurProgress:
        // from 0.2 toward 0.5 with deltaTime 0.02 it reads 0.22.
        if (mLoadingProgressBar.value < mCurProgress)
        {
            float value = mLoadingProgressBar.value + Time.deltaTime;
            if (value > mCurProgress)
            {
                value = mCurProgress;
            }
            mLoadingProgressBar.value = value;
        }

        // Real time drives the image rotation, so changes to Time.timeScale do not slow it; every
        // three seconds a new random image load starts.
        float now = Time.realtimeSinceStartup;
        _passSeconds += now - _lastTimeStamp;
        _lastTimeStamp = now;
        if (_passSeconds >= 3f)
        {
            XLauncher.Inst.StartCoroutine(CoLoadLoadingTexture(XExtLoadingImgConfig.Inst.GetRandomImgPath()));
            _passSeconds = 0f;
        }
    }

    public void OnDestroy()
    {
        Unload();
    }

    /// <summary>
    /// False until a background result is held; true once that result is finished, even if its load
    /// failed.
    /// </summary>
    public bool IsLoadFinished()
    {
        if (mLoadingTexture == null)
        {
            return false;
        }

        return mLoadingTexture.mFinished;
    }

    public void SetProgressTips(string tips)
    {
        if(!mLoadingStateLabel.gameObject.activeSelf)
        {
            mLoadingStateLabel.gameObject.SetActive(true);
        }
        mLoadingStateLabel.text = tips;
    }

    public void SetNormalProgress(float curProgress)
    {
        mCurProgress = curProgress;
    }

    /// <summary>
    /// Real seconds since the last image change, and the realtime stamp taken at the previous
    /// Update.
    /// </summary>
    private float _passSeconds;
    private float _lastTimeStamp;
}
#endregion
