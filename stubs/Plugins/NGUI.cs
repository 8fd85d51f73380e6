// Stand-in for NGUI: the members the launcher scripts use. Nothing is drawn; label texts are printed.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
    /// <summary>
    /// This looks the Camera up on every read. NGUI's UICamera caches it and also dispatches touch
    /// and mouse events, which this stub does not.
    /// </summary>
    public Camera cachedCamera { get { return GetComponent<Camera>(); } }
}

public class UISpriteData
{
    public string name;
}

public class UIAtlas : MonoBehaviour
{
    public Material spriteMaterial;
    public List<UISpriteData> spriteList = new List<UISpriteData>();

    public UISpriteData GetSprite(string name)
    {
        return spriteList.Find(s => s.name == name);
    }
}

public class UISprite : MonoBehaviour
{
    public string spriteName;
    public UIAtlas atlas;
}

public class UITexture : MonoBehaviour
{
    public Texture mainTexture;
    public float alpha = 1f;
}

public class UILabel : MonoBehaviour
{
    public static Dictionary<string, string> id2StrDic = new Dictionary<string, string>();

    string mText = string.Empty;
    public Font trueTypeFont;
    public int fontSize;

    /// <summary>Nothing is drawn: a text that changes is printed instead.</summary>
    public string text
    {
        get { return mText; }
        set
        {
            if (value != mText) System.Console.WriteLine("[{0}] {1}", name, value);
            mText = value;
        }
    }
}

public class UIAnchor : MonoBehaviour
{
    public Camera uiCamera;
}

public class UIPopupList : MonoBehaviour
{
    public UIAtlas atlas;
    public Font trueTypeFont;
}

public class UISlider : MonoBehaviour
{
    public float value;
}

public class UITable : MonoBehaviour { }

public class TweenAlpha : MonoBehaviour
{
    public float duration = 1f;
}

public class UIPanel : MonoBehaviour
{
    public int depth;
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);

    public enum eLockType { OnClick }

    public static float LastClickTime;

    public VoidDelegate onClick;

    public static UIEventListener Get(GameObject go)
    {
        UIEventListener listener = go.GetComponent<UIEventListener>();
        return listener != null ? listener : go.AddComponent<UIEventListener>();
    }

    /// <summary>Nothing here takes a global click lock, so there is nothing to release.</summary>
    public static void UnlockGlobal(eLockType type)
    {
    }
}
