/*
 * Loads a managed assembly that ships as a TextAsset inside an asset bundle, then drives its entry
 * types through reflection. Start must run first, because it sets the static document paths that
 * GetDllPath combines. Load starts a coroutine that fetches the bundle, loads the assembly bytes,
 * registers the assembly with the Lua translator and with its own XMethodHelper, and only then
 * stores it. Callers poll IsLoadFinished before calling ExeDll, CheckExeDllSucceed or
 * SetClientInitResult, since all three dereference the stored assembly.
 */
using System;
using System.Collections;
using UnityEngine;		// WWW, AssetBundle
using System.IO;		// File
using System.Reflection;


public class XAndroidDllLoader : MonoBehaviour
{
    /// <summary>
    /// Static, so it survives scene loads; it stays null until CoLoad succeeds, and IsLoadFinished
    /// and GetAssemblyType rely on that.
    /// </summary>
    private static Assembly mLostPlanetAssembly;

    private static string mDocumentPath_NoPrefix;
    private static string mDocumentPath;

    private void Start()
	{
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        mDocumentPath_NoPrefix = XExtCompatibilityProxy.Inst.GetPersistentDataPath() + "/";
        mDocumentPath = EscapeUriString("file://" + mDocumentPath_NoPrefix);
	}

    public void Load()
    {
        StartCoroutine(CoLoad());
    }

    public bool IsLoadFinished()
    {
        return mLostPlanetAssembly != null;
    }

    public static void Reset()
    {
        // Reloads the first scene in the build; static fields such as the loaded assembly are not
        // cleared by this.
        Application.LoadLevel(0);
    }

    public void ExeDll()
    {
        Type start_type = mLostPlanetAssembly.GetType("XMain");
        if (start_type == null)
        {
            Debug.LogError("XAndroidDllLoader could not GetType XMain");
            return;
        }
        GameObject go = GameObject.Find("Main");
        // Attaching the XMain type to the object named Main starts its Unity callbacks; that
        // object must exist in the scene.
        go.AddComponent(start_type);
    }

    public bool CheckExeDllSucceed()
    {
        Type start_type = mLostPlanetAssembly.GetType("XMain");
        if (start_type == null)
        {
            Debug.LogError("XAndroidDllLoader could not GetType XMain");
            return false;
        }
        MethodInfo mi = start_type.GetMethod("CheckStartGameSucceed");
        // Invoked as a static method with no arguments, and its result must be a bool for the cast
        // to succeed.
        object result = mi.Invoke(null, null);
        return (bool)result;
    }

    public void SetClientInitResult(string s)
    {
        Type start_type = mLostPlanetAssembly.GetType("XLostPlanet");
        if (start_type == null)
        {
            Debug.LogError("XAndroidDllLoader could not GetType XMain");
            return;
        }
        MethodInfo mi = start_type.GetMethod("SetClientInitResult");
        mi.Invoke(null, new object[] { s });  
    }

    IEnumerator CoLoad()
    {
        string loadPath = GetDllPath("LostPlanet.lost");
        WWW dllWWW = new WWW(loadPath);
        while (!dllWWW.isDone)
        {
            yield return null;
        }

        if (!string.IsNullOrEmpty(dllWWW.error))
        {
            Debug.LogError(dllWWW.error);
            dllWWW.Dispose();
            yield break;
        }

        AssetBundle assetBundle = dllWWW.assetBundle;
        TextAsset lostPlanetDll = assetBundle.mainAsset as TextAsset;

        Assembly lostPlanetAssembly = null;

        try
        {
            lostPlanetAssembly = Assembly.Load(lostPlanetDll.bytes);
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            assetBundle.Unload(true);
            dllWWW.Dispose();
            yield break;
        }

        // Registration happens before mLostPlanetAssembly is set, so IsLoadFinished becomes true
        // only after both registrations have run.
        SetUserDynamicAssembly(lostPlanetAssembly);

        mLostPlanetAssembly = lostPlanetAssembly;

        Resources.UnloadAsset(lostPlanetDll);
        assetBundle.Unload(true);
        dllWWW.Dispose();
    }
    private void SetUserDynamicAssembly(Assembly lostPlanetAssembly)
    {
        LuaInterfaceU.ObjectTranslator.SetUserDynamicAssembly(lostPlanetAssembly);
        Type xmh_type = lostPlanetAssembly.GetType("XMethodHelper");
        MethodInfo mi = xmh_type.GetMethod("SetUserDynamicAssembly");
        mi.Invoke(null, new object[] { lostPlanetAssembly }); 
    }

    /// <summary>
    /// Checks the persistent data root, then its update/ subfolder, then falls back to
    /// streamingAssets/Android. For example, if "LostPlanet.lost" is missing from both folders, the
    /// result is streamingAssetsPath + "/Android/LostPlanet.lost".
    /// </summary>
    public string GetDllPath(string path)
    {
        path = EscapeUriString(path);
        string dllPathNoPrefix = mDocumentPath_NoPrefix + path;
        string dllPath = mDocumentPath + path;

        if (!File.Exists(dllPathNoPrefix))
        {
            dllPathNoPrefix = mDocumentPath_NoPrefix + "update/" + path;
            dllPath = mDocumentPath + "update/" + path;

            if (!File.Exists(dllPathNoPrefix))
            {
                dllPath = Application.streamingAssetsPath + "/Android/" + path;
            }
        }
        return dllPath;
    }

    public string EscapeUriString(string uri)
    {
       // Escaping applies only on iOS; on every other platform the string is returned unchanged.
       if (Application.platform == RuntimePlatform.IPhonePlayer)
       {
           return Uri.EscapeUriString(uri);
       }

       return uri;
    }

    public static Type GetAssemblyType(string typeName)
    {
        if (mLostPlanetAssembly == null)
        {
            return null;
        }

        return mLostPlanetAssembly.GetType(typeName);
    }
}
