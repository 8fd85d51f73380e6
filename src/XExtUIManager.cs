/*
 * Loads UI windows from asset bundles and shares their atlases and fonts through reference counts.
 * Load reads the config, attaches the UI root and starts a coroutine that preloads high-priority
 * atlases and fonts, then sets mIsReady. AsyncLoadUI registers a window state at once and starts a
 * coroutine that loads the window's textures and preload atlases, instantiates the window, rebinds
 * its sprites, textures, labels, anchors and popup lists, and parents it under an anchor. If the
 * window is to open, a second coroutine then loads its open-time atlases and activates it. Each
 * state records the atlas and font names it holds, and DestroyUI releases them; a shared entry is
 * recycled when its count reaches zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class XExtUIManager {
    public UICamera mUICamera;
    public Transform mUIRoot;
	public bool mAsyncPreloadUIFinished;

	/// <summary>
	/// Set false at the start of Load and by Unload, and true only when CoLoadUIResource has gone
	/// through the whole preload list.
	/// </summary>
	public bool mIsReady = false;

	public XExtUIConfig mUIConfig = new XExtUIConfig();
	/// <summary>
	/// Keyed by window name; an entry is added before its window finishes loading, so IsLoad and
	/// GetUIState see windows that are still loading.
	/// </summary>
	public Dictionary<string, XExtUIState> mUIs = new Dictionary<string, XExtUIState>();
	/// <summary>
	/// Indexed by XExtUISetting.mSide in RestoreMisc, so every side named in the config must have
	/// an entry here.
	/// </summary>
	public Dictionary<string, Transform> mAnchorSide = new Dictionary<string, Transform>();
	public Dictionary<string, AssetBundle> mPreloadAssetBundle = new Dictionary<string, AssetBundle>();
	/// <summary>
	/// Shared by all windows. An entry is added before its asset has loaded, with mAtlas still
	/// null; other coroutines that find such an entry wait until mAtlas is set instead of loading
	/// it again.
	/// </summary>
	Dictionary<string, XUIAtlasRef> mAtlasDict = new Dictionary<string, XUIAtlasRef>();
	Dictionary<string, XFontRef> mFontDict = new Dictionary<string, XFontRef>();

	static XExtUIManager mInstance;
	/// <summary>
	/// The instance is created on first access and kept for the life of the program.
	/// </summary>
	public static XExtUIManager Inst {
		get {
			if (mInstance == null) {
				mInstance = new XExtUIManager();
			}
			return mInstance;
		}
	}

	public void Load() {
		mIsReady = false;
		mUIConfig.LoadConfig();
		AttachUIRoot();
		XExtCoroutineHelper.StartCoroutine(CoLoadUIResource(XExtUIPreload.XPreloadPriority.eHight));
    }

    /// <summary>
    /// Windows are destroyed first so that their references are released through ReleaseAtlas and
    /// ReleaseFont; every entry still left afterwards, such as atlases and fonts preloaded by
    /// CoLoadUIResource, is recycled whatever its count.
    /// </summary>
    public void Unload() {
        DestroyAllUIs();

        foreach (KeyValuePair<string, XUIAtlasRef> kvp in mAtlasDict) {
            if (kvp.Value.mLoadAsset != null) {
                XExtLoader.Inst.Recycle(kvp.Value.mLoadAsset);
            }
        }
        mAtlasDict.Clear();

        foreach (KeyValuePair<string, XFontRef> kvp in mFontDict) {
            XExtLoader.Inst.Recycle(kvp.Value.mLoadAsset);
        }
        mFontDict.Clear();

        mUIConfig.Clear();
        mIsReady = false;
    }

	/// <summary>
	/// Returns null when no window of that name is registered.
	/// </summary>
	public XExtUIState GetUIState(string name) {
		XExtUIState uiState;
		mUIs.TryGetValue(name, out uiState);
		return uiState;
	}

	public bool IsLoad(string name) {
		return mUIs.ContainsKey(name);
	}

	/// <summary>
	/// Walks the config's preload list in order and handles only entries whose priority flags share
	/// a bit with the argument. Each atlas or font load is awaited before the next entry starts.
	/// Every atlas and font taken here gets one reference that no window releases, so it stays
	/// loaded until Unload.
	/// </summary>
	public IEnumerator CoLoadUIResource(XExtUIPreload.XPreloadPriority priority) {
		for (int i=0; i < mUIConfig.mPreloadList.Count; i++) {
			XExtUIPreload preload = mUIConfig.mPreloadList[i];
			if ((preload.mPriority & priority) == 0) {
				continue;
			}
			if (preload.mPreloadType == XExtUIPreload.XPreloadType.emAltas) {
				// Atlases are keyed by the file name with its extension kept: "UI/Atlas/Common"
				// gives "Common".
				string filename = preload.mFile.Substring(preload.mFile.LastIndexOf('/') + 1);
				XUIAtlasRef preloadAtlasRef = GetAtlasRef(filename);
				if (preloadAtlasRef != null) {
					preloadAtlasRef.AddRef();
				}
				else {
					preloadAtlasRef = new XUIAtlasRef();
					preloadAtlasRef.mAtlasName = filename;
					preloadAtlasRef.AddRef();
					// The entry goes into the dictionary before loading, so windows loading at the
					// same time share it and wait on mAtlas.
					mAtlasDict.Add(filename, preloadAtlasRef);

					XExtLoadResult result = XExtLoader.Inst.Load(preload.mFile, XExtType.eExtType_Wordy);
					while (!result.mFinished) {
						yield return null;
					}
					
					GameObject mainAsset = (GameObject)result.mResult;
					UIAtlas atlas = mainAsset.GetComponent<UIAtlas>();
					
					preloadAtlasRef.mAtlas = atlas;
					preloadAtlasRef.mLoadAsset = result;
				}
			}
			else if (preload.mPreloadType == XExtUIPreload.XPreloadType.emFont) {
				XExtLoadResult result = XExtLoader.Inst.Load(preload.mFile, XExtType.eExtType_Singleton);
				while (!result.mFinished) {
					yield return null;
				}

				string filename = preload.mFile.Substring(preload.mFile.LastIndexOf('/') + 1);
				// Fonts are keyed without the extension: "Font/Main.ttf" gives "Main".
				// Dictionary.Add throws if that name is already present.
				filename = filename.Substring(0, filename.LastIndexOf('.'));

				Font font = (Font)result.mResult;
				XFontRef fontRef = new XFontRef();
				fontRef.mLoadAsset = result;
				fontRef.mFont = font;
				fontRef.mFontName = filename;
				fontRef.AddRef();

				mFontDict.Add(filename, fontRef);
			}
		}

		mIsReady = true;
	}

	public XExtUIState AsyncLoadUI<T>(bool openWhenFinish, params object[] args) {
		// The key is the type name without its first three characters: XUIBag gives "Bag", and the
		// state's type name is rebuilt as "XUI" + "Bag".
		return AsyncLoadUI(typeof(T).Name.Remove(0, 3), openWhenFinish, args);
	}

	/// <summary>
	/// A second call with the same name returns the existing state, even if it is still loading,
	/// and its openWhenFinish and args are ignored.
	/// </summary>
	public XExtUIState AsyncLoadUI(string name, bool openWhenFinish, params object[] args) {
		XExtUIState uiState = null;
		if (mUIs.TryGetValue(name, out uiState)) {
			return uiState;
		}

		uiState = new XExtUIState(name, name, "XUI" + name);
		uiState.mIsStaticUI = true;
		uiState.mOpenArgs = args;
		uiState.mOpenWhenFinish = openWhenFinish;
		uiState.mUISetting = mUIConfig.GetUISetting(name);
		// For name "Bag" the window bundle path is "UI/Bag.lost".
		XExtCoroutineHelper.StartCoroutine(CoLoadUIAssetBundle(string.Format("UI/{0}.lost", name), name, uiState));
		
		mUIs.Add(name, uiState);

		return uiState;
	}

	/// <summary>
	/// Loads everything the window needs before instantiating it: its textures one at a time, then
	/// its preload atlases. Only after all of them are ready does it load and instantiate the
	/// window, rebind its components and hand it to OnUIInit.
	/// </summary>
	IEnumerator CoLoadUIAssetBundle(string path, string name, XExtUIState openState) {
		XExtUISetting uiSetting = openState.mUISetting;

		for (int i = 0; i < uiSetting.mTextureNameList.Count; i++) {
			string textureName = uiSetting.mTextureNameList[i];
			string texturepath = string.Format("{0}.lost", textureName);
			XExtLoadResult result = XExtLoader.Inst.Load(texturepath, XExtType.eExtType_Singleton);
			while (!result.mFinished) {
				yield return null;
			}
			openState.mTextureDict.Add(textureName, result);
		}

		List<XExtLoadResult> loadResults = new List<XExtLoadResult>();
		List<XExtUIManager.XUIAtlasRef> loadAtlasRefs = new List<XUIAtlasRef>();
		List<XExtUIManager.XUIAtlasRef> waitLoadAtlasRefs = new List<XExtUIManager.XUIAtlasRef>();
		// mPreloadAtlasPathList and mPreloadAtlasNameList are read by the same index, so they must
		// have the same length and order.
		for (int i=0; i < uiSetting.mPreloadAtlasPathList.Count; i++) {
			XUIAtlasRef atlasRef = GetAtlasRef(uiSetting.mPreloadAtlasNameList[i]);
			if (atlasRef == null) {
				XExtLoadResult loadResult = XExtLoader.Inst.Load(uiSetting.mPreloadAtlasPathList[i], XExtType.eExtType_Wordy);
				
				string filename = uiSetting.mPreloadAtlasNameList[i];
				atlasRef = new XUIAtlasRef();
				atlasRef.mAtlasName = filename;

				mAtlasDict.Add(filename, atlasRef);

				loadResults.Add(loadResult);
				loadAtlasRefs.Add(atlasRef);

				atlasRef.AddRef();
			}
			else {
				// Another coroutine created this entry and is still loading it, so this one waits
				// for it further down.
				if (atlasRef.mAtlas == null) {
					waitLoadAtlasRefs.Add(atlasRef);
				}
				atlasRef.AddRef();
			}
			// Recorded so that DestroyUI releases the reference taken above.
			openState.mPreloadAtlasDict.Add(atlasRef.mAtlasName);
		}

		// loadResults and loadAtlasRefs are filled together, so index i in one matches index i in
		// the other.
		if (loadResults.Count > 0) {
			for (int i=0; i < loadResults.Count; i++) {
				while (!loadResults[i].mFinished) {
					yield return null;
				}
				XExtLoadResult loadResult = loadResults[i];
				GameObject go = (GameObject)loadResult.mResult;
				loadAtlasRefs[i].mAtlas = go.GetComponent<UIAtlas>();
				loadAtlasRefs[i].mLoadAsset = loadResult;
            }
		}

		if (waitLoadAtlasRefs.Count > 0) {
			for (int i=0; i < waitLoadAtlasRefs.Count; i++) {
				while (waitLoadAtlasRefs[i].mAtlas == null) {
					yield return null;
				}
			}
		}

		XExtLoadResult uiResult = XExtLoader.Inst.Load(path, XExtType.eExtType_Instantiate);
		while (!uiResult.mFinished) {
			yield return null;
		}
		GameObject uiObj = (GameObject)uiResult.mResult;
		uiObj.name = openState.mName;
		// The loading flag is cleared before the components are rebound, while mUI is still null;
		// DestroyUI returns without change until mUI is set.
		openState.mIsLoading = false;

		// RestoreSprite depends on the atlas waits above having finished. RestoreLabel finds only
		// fonts already in mFontDict.
		RestoreSprite(openState, uiObj);
		RestoreTexture(openState, uiObj);
		RestoreLabel(openState, uiObj);
		RestoreMisc(openState, uiObj);

		openState.mUI = uiObj;
		openState.mUI.name = openState.mName;
		
		// The window stays inactive unless OnUIInit is asked to open it.
		uiObj.SetActive(false);
		OnUIInit(openState, openState.mUI, openState.mOpenWhenFinish, openState.mOpenArgs);
	}

	/// <summary>
	/// Every named sprite needs an XStringRecorder whose content is its atlas name. A local cache
	/// calls GetAtlasRef once per atlas. A sprite whose atlas is unknown is logged and left as it
	/// is. The HashSet check means an atlas already held through the preload list gets no second
	/// reference.
	/// </summary>
	void RestoreSprite(XExtUIState openState, GameObject go) {
		Dictionary<string, UIAtlas> atlasDict = new Dictionary<string, UIAtlas>();
		foreach (UISprite sprite in go.GetComponentsInChildren<UISprite>(true)) {
			if (!string.IsNullOrEmpty(sprite.spriteName)) {
				string atlasName = sprite.gameObject.GetComponent<XStringRecorder>().mContent;
				if (!string.IsNullOrEmpty(atlasName)) {
					UIAtlas atlas = null;
					if (!atlasDict.TryGetValue(atlasName, out atlas)) {
						XUIAtlasRef atlasRef = GetAtlasRef(atlasName);
						if (atlasRef == null) {
							Debug.LogWarning(string.Format("{0}找不到Atlas {1} {2}", openState.mName, atlasName, XLauncher.GetNodePath(sprite.transform, null)));
							continue;
						}
						atlasDict[atlasName] = atlasRef.mAtlas;
						atlas = atlasRef.mAtlas;
						// HashSet.Add skips duplicates, so each atlas is recorded once per window,
						// and a reference is taken here only for an atlas the window does not hold.
						if (openState.mPreloadAtlasDict.Add(atlasName)) {
							atlasRef.AddRef();
						}
					}
					sprite.atlas = atlas;
				}
			}
		}
	}

	/// <summary>
	/// The texture name comes from the control's XStringRecorder and must match a key loaded into
	/// mTextureDict by CoLoadUIAssetBundle. Textures are not reference-counted; ClearTexture
	/// recycles them when the window is destroyed.
	/// </summary>
	void RestoreTexture(XExtUIState openState, GameObject go) {
		foreach (UITexture texture in go.GetComponentsInChildren<UITexture>(true)) {
			string textureName = texture.gameObject.GetComponent<XStringRecorder>().mContent;
			if (string.IsNullOrEmpty(textureName)) {
				continue;
			}
			XExtLoadResult result = null;
			if (openState.mTextureDict.TryGetValue(textureName, out result)) {
				texture.mainTexture = (Texture)openState.mTextureDict[textureName].mResult;
			}
			else {
				Debug.LogError(openState.mName + "窗体  " + texture.name + "控件  缺少图片资源" + textureName);
			}
		}
	}

	/// <summary>
	/// A label is bound only when its recorded font is already in mFontDict. Each font takes one
	/// reference the first time it is met in this call, and the name is recorded in the window's
	/// font set for DestroyUI.
	/// </summary>
	void RestoreLabel(XExtUIState openState, GameObject go) {
		Dictionary<string, Font> fontDict = new Dictionary<string, Font>();
		foreach (UILabel label in go.GetComponentsInChildren<UILabel>(true)) {
			string fontName = label.gameObject.GetComponent<XStringRecorder>().mContent;
			if (!string.IsNullOrEmpty(fontName) && mFontDict.ContainsKey(fontName)) {
				Font font = null;
				if (!fontDict.TryGetValue(fontName, out font)) {
					XFontRef fr = GetFontRef(fontName);
					if (fr == null) {
						Debug.LogError(string.Format("{0}找不到Font {1} {2}", openState.mName, fontName, XLauncher.GetNodePath(label.transform, null)));
						continue;
					}
					fr.AddRef();
					fontDict[fontName] = fr.mFont;
					font = fr.mFont;
					openState.mFontDict.Add(fontName);
				}
				label.trueTypeFont = font;
			}
		}
	}

	/// <summary>
	/// Points every UIAnchor at the UI camera and binds popup lists to the atlas and font named in
	/// their recorders. Each atlas and font takes one reference per window, checked against the
	/// window's own sets.
	/// </summary>
	void RestoreMisc(XExtUIState openState, GameObject go) {
		UIAnchor[] uianchors = go.GetComponentsInChildren<UIAnchor>(true);
		for (int i = 0; i < uianchors.Length; ++i) {
			uianchors[i].uiCamera = mUICamera.cachedCamera;
		}

		foreach (XUIPopupListRecorder popUpList in go.GetComponentsInChildren<XUIPopupListRecorder>(true)) {
			UIPopupList pl = popUpList.GetComponent<UIPopupList>();
			XUIAtlasRef atlasRef = GetAtlasRef(popUpList.mAtlasName);
			XFontRef labelFontRef = GetFontRef(popUpList.mFontName);
			pl.atlas = atlasRef.mAtlas;
			pl.trueTypeFont = labelFontRef.mFont;
			if (!openState.mPreloadAtlasDict.Contains(popUpList.mAtlasName)) {
				openState.mPreloadAtlasDict.Add(popUpList.mAtlasName);
				atlasRef.AddRef();
			}

			if (!openState.mFontDict.Contains(popUpList.mFontName)) {
				openState.mFontDict.Add(popUpList.mFontName);
				labelFontRef.AddRef();
			}
		}

		XExtUISetting uiSetting = openState.mUISetting;

		// Throws KeyNotFoundException when the configured side has no anchor in mAnchorSide.
		go.transform.parent = mAnchorSide[uiSetting.mSide];

		// The window sits at the configured offset from its anchor, with scale reset to one.
		go.transform.localPosition = new Vector3(uiSetting.mOffsetX, uiSetting.mOffsetY, uiSetting.mOffsetZ);
		go.transform.localScale = Vector3.one;
	}

	/// <summary>
	/// A window that is still loading has no mUI, so the call returns and its entry stays
	/// registered. Otherwise all of its atlas and font references are released, its textures are
	/// recycled, the object is destroyed and the entry is removed.
	/// </summary>
	public void DestroyUI(string name) {
		XExtUIState uiState;
		mUIs.TryGetValue(name, out uiState);
		if (uiState == null || uiState.mUI == null) {
			return;
		}
		UnrefAtlas(uiState, true);
		uiState.ClearTexture();
		UnityEngine.Object.Destroy(uiState.mUI.gameObject);
		mUIs.Remove(name);
	}

	public void DestroyAllUIs() {
		// The names are copied first because DestroyUI removes entries from mUIs, which would
		// break an enumeration of the dictionary.
		List<string> names = new List<string>();
		foreach (KeyValuePair<string, XExtUIState> kvp in mUIs) {
			if (IsLoad(kvp.Key)) {
				names.Add(kvp.Key);
			}
		}

		for (int i=0; i < names.Count; i++) {
			string name = names[i];
			DestroyUI(name);
		}
	}

	void OnUIOpen(XExtUIState uiState, params object[] args) {
		RefAtlas(uiState, args);
	}
	
	/// <summary>
	/// Read by IsOpenning, which returns false for names never stored here.
	/// </summary>
	Dictionary<string, bool> mOpeningUI = new Dictionary<string, bool>();
	void AfterLoadRefAtlasUIOpen(XExtUIState uiState, object[] args) {
		uiState.mUI.SetActive(true);
		mOpeningUI[uiState.mUI.name] = false;
	}

	void RefAtlas(XExtUIState uiState, object[] args) {
		XExtCoroutineHelper.StartCoroutine(CoLoadRefAtlas(uiState, args));
	}

	/// <summary>
	/// Loads the window's open-time atlases, which are separate from its preload atlases. A
	/// reference is taken only for names not yet in uiState.mAtlasDict, so opening the same window
	/// again adds no more references. New loads and loads already in progress are awaited in the
	/// same way as in CoLoadUIAssetBundle.
	/// </summary>
	IEnumerator CoLoadRefAtlas(XExtUIState uiState, object[] args) {
		XExtUISetting setting = uiState.mUISetting;
		List<XExtLoadResult> loadResults = new List<XExtLoadResult>();
		List<XUIAtlasRef> loadAtlasRefs = new List<XUIAtlasRef>();
		List<XUIAtlasRef> waitLoadAtlasRefs = new List<XUIAtlasRef>();
		for (int i=0; i < setting.mAtlasPathList.Count; i++) {
			XUIAtlasRef atlasRef = GetAtlasRef(setting.mAtlasNameList[i]);
			if (atlasRef == null) {
				XExtLoadResult loadResult = XExtLoader.Inst.Load(setting.mAtlasPathList[i], XExtType.eExtType_Wordy);

				string filename = setting.mAtlasNameList[i];
				atlasRef = new XUIAtlasRef();
				atlasRef.mAtlasName = filename;
				mAtlasDict.Add(filename, atlasRef);
				loadResults.Add(loadResult);
				loadAtlasRefs.Add(atlasRef);
			}
			else if (atlasRef.mAtlas == null) {
				waitLoadAtlasRefs.Add(atlasRef);
			}
			if (!uiState.mAtlasDict.Contains(atlasRef.mAtlasName)) {
				atlasRef.AddRef();
				uiState.mAtlasDict.Add(atlasRef.mAtlasName);
			}
		}

		if (loadResults.Count > 0) {
			for (int i = 0; i < loadResults.Count; i++) {
				while (!loadResults[i].mFinished) {
					yield return null;
				}
				XExtLoadResult loadResult = loadResults[i];
				GameObject go = (GameObject)loadResult.mResult;
				loadAtlasRefs[i].mAtlas = go.GetComponent<UIAtlas>();
				loadAtlasRefs[i].mLoadAsset = loadResult;
			}
		}

		if (waitLoadAtlasRefs.Count > 0) {
			for (int i=0; i < waitLoadAtlasRefs.Count; i++) {
				while (waitLoadAtlasRefs[i].mAtlas == null) {
					yield return null;
                }
			}
		}

		// Runs only after every listed atlas is loaded, so sprites that use these atlases can find
		// them.
		AfterLoadRefAtlasUIOpen(uiState, args);
	}

	/// <summary>
	/// Open-time atlases are always released. Preload atlases and fonts are released only when
	/// includePreload is true, as in DestroyUI.
	/// </summary>
	void UnrefAtlas(XExtUIState uiState, bool includePreload = false) {
		foreach (string atlas in uiState.mAtlasDict) {
			ReleaseAtlas(atlas);
		}
		uiState.mAtlasDict.Clear();

		if (includePreload) {
			foreach (string atlas in uiState.mPreloadAtlasDict) {
				ReleaseAtlas(atlas);
			}
			uiState.mPreloadAtlasDict.Clear();

			foreach (string font in uiState.mFontDict) {
				ReleaseFont(font);
			}
			uiState.mFontDict.Clear();
		}
	}

	public bool IsOpenning(string uiName) {
		bool isOpen = false;
		mOpeningUI.TryGetValue(uiName, out isOpen);
		return isOpen;
	}

	/// <summary>
	/// OnUIOpen only starts the atlas coroutine, so the window is activated here at once, and
	/// AfterLoadRefAtlasUIOpen activates it again once the atlases are loaded.
	/// </summary>
	void OnUIInit(XExtUIState uiState, GameObject uiBase, bool open, params object[] args) {
		if (open) {
			OnUIOpen(uiState, args);
			uiBase.SetActive(true);
		}
	}

	/// <summary>
	/// Returns null for unknown names and also for entries whose atlas is still loading.
	/// </summary>
	public UIAtlas GetAtlas(string name) {
		XUIAtlasRef atlasRef = GetAtlasRef(name);
		if (atlasRef == null) { return null; }
		return atlasRef.mAtlas;
	}

	/// <summary>
	/// An entry whose atlas is still loading is skipped without a decrement. When the count reaches
	/// zero, the entry is removed and its load result recycled. For example, two windows holding
	/// "Common" bring the count to 2; destroying the first leaves 1, and destroying the second
	/// removes and recycles it.
	/// </summary>
	public void ReleaseAtlas(string atlas) {
		XUIAtlasRef atlasRef = null;
		mAtlasDict.TryGetValue(atlas, out atlasRef);
		if (atlasRef.mAtlas == null) {
			return;
		}
		int ret = atlasRef.Release();
		if (ret > 0) {
			return;
		}
		mAtlasDict.Remove(atlas);
		XExtLoader.Inst.Recycle(atlasRef.mLoadAsset);
	}

	public void ReleaseFont(string font) {
		XFontRef fontRef = null;
		mFontDict.TryGetValue(font, out fontRef);
		if (fontRef.mFont == null) {
			return;
		}
		int ret = fontRef.Release();
		if (ret != 0) {
			return;
		}
		XExtLoader.Inst.Recycle(fontRef.mLoadAsset);
		mFontDict.Remove(font);
	}

	public XUIAtlasRef GetAtlasRef(string atlas) {
		XUIAtlasRef atlasRef = null;
		mAtlasDict.TryGetValue(atlas, out atlasRef);
		return atlasRef;
	}

	public XFontRef GetFontRef(string font) {
		XFontRef fontRef = null;
		mFontDict.TryGetValue(font, out fontRef);
		return fontRef;
	}

	public void LogAllUI() {
		foreach (KeyValuePair<string, XExtUIState> kvp in mUIs) {
			XExtUIState uiState = kvp.Value;
			Debug.Log(string.Format("{0} {1} {2}", uiState.mTemplateName, uiState.mUI != null, uiState.mIsLoading));
		}
	}

	/// <summary>
	/// Finds the window state by the component's name, which CoLoadUIAssetBundle sets to the window
	/// name. Open-time atlases are searched before preload atlases, and the first atlas that has
	/// the sprite is used.
	/// </summary>
	public void SetSprite(Component ui, UISprite sprite, string spriteName) {
		XExtUIState uiState = GetUIState(ui.name);

		bool found = false;
		foreach (string atlas in uiState.mAtlasDict) {
			if (SetSpriteByAtlas(atlas, sprite, spriteName)) {
				found = true;
				break;
			}
		}
		if (found) { return; }
		foreach (string atlas in uiState.mPreloadAtlasDict) {
			if (SetSpriteByAtlas(atlas, sprite, spriteName)) {
				break;
			}
		}
	}

	/// <summary>
	/// Returns false when the atlas is missing or still loading, lacks the sprite, or has no
	/// material. sprite.atlas is reassigned only when its current atlas has a different name or
	/// either texture is missing; otherwise only the sprite name changes.
	/// </summary>
	bool SetSpriteByAtlas(string atlasName, UISprite sprite, string spriteName) {
		UIAtlas atlas = GetAtlas(atlasName);
		if (atlas == null) {
			return false;
		}
		UISpriteData usd = atlas.GetSprite(spriteName);
		if (usd == null) {
			return false;
		}
		UIAtlas spriteAtlas = sprite.atlas;
		if (atlas.spriteMaterial== null) {
			Debug.LogError(string.Format("{0} has no spriteMaterial", atlas.name));
			return false;
		}
		Texture spriteMainTex = atlas.spriteMaterial.GetTexture("_MainTex");
		Texture spriteMainTex_A = atlas.spriteMaterial.GetTexture("_MainTex_A");
		if (spriteMainTex == null) {
			Debug.LogError(string.Format("{0} has no _MainTex", atlas.name));
		}
		if (spriteMainTex_A == null) {
			Debug.LogError(string.Format("{0} has no _MainTex_A", atlas.name));
		}
		if (spriteMainTex == null || spriteMainTex_A == null ||
				spriteAtlas == null || spriteAtlas.name != atlas.name) {
			sprite.atlas = atlas;
		}

		sprite.spriteName = usd.name;

		return true;
	}

	/// <summary>
	/// Searches every shared atlas in dictionary order and uses the first match, so which atlas
	/// supplies a sprite name found in two atlases depends on that order.
	/// </summary>
	public void SetSprite(UISprite sprite, string spriteName) {
		IDictionaryEnumerator Enumerator = mAtlasDict.GetEnumerator();
		if (sprite == null) {
			return;
		}
		while (Enumerator.MoveNext()) {
			XUIAtlasRef atlasRef = (XUIAtlasRef)Enumerator.Entry.Value;
			if (SetSpriteByAtlas(atlasRef.mAtlasName, sprite, spriteName)) {
				break;
			}
		}
	}

	public void LogAtlasDict() {
		IDictionaryEnumerator Enumerator = mAtlasDict.GetEnumerator();
		string log = string.Empty;
		while (Enumerator.MoveNext()) {
			// Keys are joined with a trailing separator: atlases A and B log "A_B_".
			log += (string)Enumerator.Entry.Key + "_";
		}
		Debug.Log(log);
	}

	/// <summary>
	/// The count starts at zero. Release calls OnRelease only at the moment the count reaches zero
	/// and returns the new count. Nothing stops the count from going below zero.
	/// </summary>
	public class XIRef {
		protected int mRef;

		public int AddRef() {
			return ++mRef;
		}

		public int Release() {
			--mRef;
			if (mRef == 0) {
				OnRelease();
			}
			return mRef;
		}

		public int GetRef() {
			return mRef;
		}

		public virtual void OnRelease() {

		}
	}

	public class XUIAtlasRef : XIRef {
		public string mAtlasName;
		public UIAtlas mAtlas;
		public XExtLoadResult mLoadAsset;
	}

	public class XFontRef : XIRef {
		public string mFontName;
		public XExtLoadResult mLoadAsset;
		public Font mFont;
	}
}
