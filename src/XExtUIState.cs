/*
 * Holds one UI window's registration and loading status, together with the names of the atlases
 * and fonts it references and the textures it has loaded, so that the manager can release them
 * when the window is destroyed.
 */
using UnityEngine;
using System.Collections.Generic;

public class XExtUIState {
	public string mTemplateName;
	public string mName;
	public XExtUISetting mUISetting;
	public GameObject mUI;
	public System.Type mUIType;
	public bool mIsLoading;
	public bool mIsStaticUI;
	public bool mOpenWhenFinish;
	public object[] mOpenArgs;
	public bool mDestroyAfterClose;
	public Queue<System.Action<Component, object[]>> mCallbacksWhenFinish;
	public Queue<object[]> mCallbacksArgsWhenFinish;
	public Queue<string> mCallbackList;
	public Queue<object[]> mCallbackListArgs;
	public Queue<bool> mCallbackIsVarList;

	public Dictionary<string, XExtLoadResult> mTextureDict = new Dictionary<string, XExtLoadResult>();
	/// <summary>
	/// Atlases referenced while loading and binding the window; the HashSet keeps one reference per
	/// name.
	/// </summary>
	public HashSet<string> mPreloadAtlasDict = new HashSet<string>();
	/// <summary>
	/// Atlases referenced when the window opens, released by every UnrefAtlas call.
	/// </summary>
	public HashSet<string> mAtlasDict = new HashSet<string>();
	public HashSet<string> mFontDict = new HashSet<string>();
	public bool mCloseNotifyPanelManager = true;

	public XExtUIState(string uiTemplate, string uiName, string uiTypeName) {
		mTemplateName = uiTemplate;
		mName = uiName;
		mUI = null;
		// Type.GetType returns null when no type of that name can be found.
		mUIType = System.Type.GetType(uiTypeName);
		mIsLoading = true;
		mOpenWhenFinish = false;
		mOpenArgs = null;
		mCallbacksWhenFinish = new Queue<System.Action<Component, object[]>>();
		mCallbacksArgsWhenFinish = new Queue<object[]>();
	}

	/// <summary>
	/// Recycles each loaded texture result and empties the map. It is the only release for this
	/// window's textures.
	/// </summary>
	public void ClearTexture() {
		foreach (KeyValuePair<string, XExtLoadResult> kvp in mTextureDict) {
			XExtLoader.Inst.Recycle(kvp.Value);
		}
		mTextureDict.Clear();
    }
}
