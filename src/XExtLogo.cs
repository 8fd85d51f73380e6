/*
 * Shows a logo texture through a state machine driven from Update. It waits until the logo loads,
 * fades in for a quarter of the tween duration, then idles and sets the idle flag after 0.25
 * seconds; FadeOut is entered only through SetFadeOut. Each state sets its flag in mStateFlags
 * once its time is up, and callers poll GetFlag and mIsReady. The logo path is read from
 * ExtLogo.txt with a built-in default, and both textures are released in OnDestroy.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class XExtLogo : MonoBehaviour
{
    public enum XExtLogoState
    {
        eState_Wait,
        eState_FadeIn,
        eState_Idle,
        eState_FadeOut,
        eState_Total
    }

    public bool mLogoFinshed;

    public XExtLogoState mState;
    /// <summary>
    /// Indexed by XExtLogoState; eState_Total only sizes the arrays.
    /// </summary>
    public bool[] mStateFlags = new bool[(int)XExtLogoState.eState_Total];
    private OnExtVoidCallbackHandler[] mStateFuncs = new OnExtVoidCallbackHandler[(int)XExtLogoState.eState_Total];
    public bool mIsReady;

    private XExtLoadResult mLogo;
    private XExtLoadResult mCycleLoading;
    private UITexture mLogoTexture;
    private TweenAlpha mTweenAlpha;

    // Loading标准字体
    private UILabel mLabel;
    private XExtUIManager.XFontRef mFontRef;

    private float mStateEndTime;

    // Use this for initialization
    void Start() 
    {
        mLogoTexture = gameObject.GetComponent<UITexture>();
        mTweenAlpha = gameObject.GetComponent<TweenAlpha>();
        mState = XExtLogoState.eState_Wait;
        mStateFuncs[(int)XExtLogoState.eState_Wait] = new OnExtVoidCallbackHandler(Wait);
        mStateFuncs[(int)XExtLogoState.eState_FadeIn] = new OnExtVoidCallbackHandler(FadeIn);
        mStateFuncs[(int)XExtLogoState.eState_Idle] = new OnExtVoidCallbackHandler(Idle);
        mStateFuncs[(int)XExtLogoState.eState_FadeOut] = new OnExtVoidCallbackHandler(FadeOut);        

        for (int i = 0; i < mStateFlags.Length; ++i)
        {
            mStateFlags[i] = false;
        }

        StartCoroutine(CoLoadLogoTexture());

    }

    // Update is called once per frame
    void Update()
    {
        // Start must have filled mStateFuncs before the first Update dispatches through it.
        mStateFuncs[(int)mState]();
    }

    private IEnumerator CoLoadLogoTexture()
    {
        WWW www = new WWW(XLauncher.Inst.mLostPath.GetResourcesPath("ExtLogo.txt"));
        yield return www;

        string logoPath = "UITexture/background/loading_1.lost";
        // Default path used when ExtLogo.txt cannot be read.
        if (!String.IsNullOrEmpty(www.error))
        {
            Debug.LogError(www.error);
        }
        else
        {
            logoPath = www.text;
        }

        mLogo = XExtLoader.Inst.Load(logoPath, XExtType.eExtType_Singleton);
        mCycleLoading = XExtLoader.Inst.Load("UITexture/background/loading_circle1.lost", XExtType.eExtType_Singleton);
    }

    private void Wait()
    {
        // Runs once: it waits for a finished logo, and the flag then stops it from repeating.
        if (mLogo == null || !mLogo.mFinished || mStateFlags[(int)XExtLogoState.eState_Wait])
        {
            return;
        }

        mStateFlags[(int)XExtLogoState.eState_Wait] = true;
        // The texture already on the widget is unloaded before the logo replaces it.
        Texture tex = mLogoTexture.mainTexture;
        mLogoTexture.mainTexture = null;
        Resources.UnloadAsset(tex);
        mLogoTexture.alpha = 1f;
        mLogoTexture.mainTexture = (Texture)mLogo.mResult;
        // Only the TweenAlpha duration is read here, and a quarter of it is the fade-in time, so 2
        // seconds gives 0.5.
        mStateEndTime = mTweenAlpha.duration / 4f + Time.time;
        mState = XExtLogoState.eState_FadeIn;
    }

    private void FadeIn()
    {
        if (Time.time < mStateEndTime || mStateFlags[(int)XExtLogoState.eState_FadeIn])
        {
            return;
        }

        mIsReady = true;
        mStateFlags[(int)XExtLogoState.eState_FadeIn] = true;
        mState = XExtLogoState.eState_Idle;
        mStateEndTime = Time.time + 0.25f;
    }

    /// <summary>
    /// Stays in Idle after the flag is set; leaving this state needs SetFadeOut.
    /// </summary>
    private void Idle()
    {
        if (Time.time < mStateEndTime || mStateFlags[(int)XExtLogoState.eState_Idle])
        {
            return;
        }

        mStateFlags[(int)XExtLogoState.eState_Idle] = true;
    }

    private void FadeOut()
    {
        if (Time.time < mStateEndTime)
        {
            return;
        }

        mStateFlags[(int)XExtLogoState.eState_FadeOut] = true;
    }

    public void SetFadeOut()
    {
        mStateEndTime = mTweenAlpha.duration / 4f + Time.time;
        mState = XExtLogoState.eState_FadeOut;
    }

    public bool GetFlag(XExtLogoState state)
    {
        return mStateFlags[(int)state];
    }

    public void OnDestroy()
    {
        // mCycleLoading is recycled together with mLogo; Recycle ignores a null result.
        if (mLogo != null)
        {
            XExtLoader.Inst.Recycle(mLogo);
            XExtLoader.Inst.Recycle(mCycleLoading);
            mCycleLoading = null;
            mLogo = null;
        }
    }

    public void UpdateLabel(string text)
    {
        // The first call builds the label and needs mCycleLoading finished, otherwise the spinner
        // texture is null. HideLabel clears mLabel, so the next call repeats this setup.
        if (mLabel == null)
        {
            Transform trans = transform;
            GameObject objLabel = trans.FindChild("Container/Label").gameObject;
            GameObject objCycle = trans.FindChild("Container/Label/Cycle").gameObject;
            UITexture texLoading = objCycle.GetComponent<UITexture>();
            texLoading.mainTexture = mCycleLoading.mResult as Texture;

            mLabel = objLabel.GetComponent<UILabel>();
            mFontRef = XExtUIManager.Inst.GetFontRef("yuehei");
            mLabel.trueTypeFont = mFontRef.mFont;
            mLabel.fontSize = 20;
            objLabel.SetActive(true);
        }

        mLabel.text = text;
    }

    public void HideLabel()
    {
        if (mLabel != null)
        {
            GameObject objLabel = transform.FindChild("Container/Label").gameObject;
            objLabel.SetActive(false);

            mLabel = null;
        }
    }
}
