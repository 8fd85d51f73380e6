/*
 * Loads asset bundles by identity, lets every caller of one identity share a single load, and
 * counts references so the asset is released when the last caller recycles its result. Load
 * creates or joins an XExtLoadState in mLoadingStates and starts a coroutine: OnLoad for
 * instantiate and singleton types, OnLoadWordy for the others. OnLoadWordy walks the loaded
 * GameObject with RestoreNode to rebuild materials, meshes and particle meshes. It then loads each
 * referenced resource through Load as a singleton and applies it. When a load ends,
 * SetLoadStateResult fills the waiting XExtLoadResults, which callers poll through mFinished, and
 * each Load is balanced by one Recycle.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

//-------------------------------------------------------------------------------------
public class XExtLoader : MonoBehaviour
{
    /// <summary>
    /// Upper bound on dependency coroutines OnLoadWordy keeps running at once; with 120
    /// dependencies it starts 50, then tops up as each one finishes.
    /// </summary>
    private const int WORK_COUNT = 50;

    private static XExtLoader mInstance = null;
    /// <summary>
    /// Lazily finds or creates a GameObject named ExtLoader and attaches this component to it; the
    /// loader's coroutines run on that object.
    /// </summary>
    public static XExtLoader Inst
    {
        get
        {
            if (mInstance == null)
            {
                GameObject tObject = GameObject.Find("ExtLoader");
                if (tObject == null)
                {
                    tObject = new GameObject("ExtLoader");
                }

                mInstance = tObject.AddComponent<XExtLoader>();
            }

            return mInstance;
        }
    }

    /// <summary>
    /// Materials built by RestoreMaterials, keyed by the recorder component they came from, so
    /// restoring the same recorder again reuses and rewrites one material. UnloadAll clears it.
    /// </summary>
    public Dictionary<XMaterialPropertyRecorder, Material> mMatDict = new Dictionary<XMaterialPropertyRecorder, Material>();

    /// <summary>
    /// One entry per identity whose load is in flight or finished and not yet fully recycled; a
    /// second Load of the same identity joins this entry instead of reading the bundle again.
    /// </summary>
    protected Dictionary<string, XExtLoadState> mLoadingStates = new Dictionary<string, XExtLoadState>();

    public enum XResType { Material, Mesh, ParticlesMesh };
    /// <summary>
    /// One place a loaded resource must be applied: a material texture property, a mesh filter or a
    /// particle renderer. mResType selects which, and only the matching field is set.
    /// </summary>
    public class XResRecord
    {
        public XResType mResType;
        public string mPropertyName;
        public Material mMat;
        public MeshFilter mMeshFilter;
        public ParticleSystemRenderer mPSRender;
    }

    public XExtLoader()
    {
    }

    /// <summary>
    /// Returns null when identity is empty or no path provider exists; otherwise returns a new
    /// result that is filled later. Example: two Loads of one singleton identity give two results
    /// sharing one state with mRef 2, and if the first has already finished, the second is filled
    /// at once.
    /// </summary>
    public XExtLoadResult Load(string identity, XExtType extType)
    {
        if (String.IsNullOrEmpty(identity) || XLauncher.Inst.mLostPath == null)
        {
            return null;
        }

        XExtLoadResult loadResult = new XExtLoadResult();
        loadResult.mIdentity = identity;

        XExtLoadState loadState;
        if (mLoadingStates.TryGetValue(identity, out loadState))
        {
            // Joining a load still in flight: this result is filled with the others by
            // SetLoadStateResult when the coroutine ends.
            loadState.mLoadResults.Add(loadResult);

            // singleton, instantiate直接可用
            if (loadState.mSingletonResult != null)
            {
                SetLoadResult(loadState, loadResult);
            }
        }
        else
        {
            loadState = new XExtLoadState();
            loadState.mIdentity = identity;
            loadState.mExtType = extType;
            loadState.mLoadResults.Add(loadResult);

            mLoadingStates.Add(identity, loadState);

            // Every type other than instantiate and singleton goes through the
            // dependency-restoring path.
            if (extType == XExtType.eExtType_Instantiate || extType == XExtType.eExtType_Singleton)
            {
                StartCoroutine(OnLoad(loadState));
            }
            // wordy load
            else
            {
                StartCoroutine(OnLoadWordy(loadState));
            }
        }

        // Counted for new and joined loads alike, so each returned result holds one reference that
        // one Recycle releases.
        Ref(loadState);

        return loadResult;
    }

    /// <summary>
    ///  回收之后，返回的结果就不能再用了
    ///  回收的时后原则上所有已载入的都要Destroy掉,
    ///  不然回收没有意义
    /// </summary>
    public void UnloadAll()
    {
        // States are copied out first because RecycleLoadState removes entries from
        // mLoadingStates, and recycling dependency results can remove further entries, which would
        // break a live enumeration.
        IDictionaryEnumerator itor = mLoadingStates.GetEnumerator();
        List<XExtLoadState> loadStates = new List<XExtLoadState>();
        while (itor.MoveNext())
        {
            loadStates.Add((XExtLoadState)itor.Entry.Value);
        }

        for (int i = 0; i < loadStates.Count; ++i)
        {
            RecycleLoadState(loadStates[i]);
        }

        mMatDict.Clear();
    }


    private void Ref(XExtLoadState loadState)
    {
        ++loadState.mRef;
    }
    /// <summary>
    /// Drops one reference: destroys this result's GameObject if it has one and removes it from the
    /// state; when mRef reaches zero, the whole state is torn down. Null is ignored.
    /// </summary>
    public void Recycle(XExtLoadResult loadResult)
    {
        if (loadResult == null)
        {
            return;
        }

        XExtLoadState loadState;
        // The state may already be gone, for example after UnloadAll; only the result itself is
        // then cleaned up.
        if (!mLoadingStates.TryGetValue(loadResult.mIdentity, out loadState))
        {
            DestroyLoadResult(loadResult);
            return;
        }

        --loadState.mRef;

        RecycleLoadResult(loadState, loadResult);

        if (loadState.mRef <= 0)
        {
            RecycleLoadState(loadState);
        }
    }
    /// <summary>
    /// Only GameObject results are destroyed; any other result just has its reference cleared, and
    /// the underlying asset stays until the state is recycled.
    /// </summary>
    private void DestroyLoadResult(XExtLoadResult loadResult)
    {
        // GameObject被Instantiate过直接Destroy
        if (loadResult.mResult is GameObject)
        {
            GameObject.Destroy((GameObject)loadResult.mResult);
        }
        loadResult.mResult = null;
    }
    private void RecycleLoadResult(XExtLoadState loadState, XExtLoadResult loadResult)
    {
        if (loadState.mLoadResults != null)
        {
            DestroyLoadResult(loadResult);
            loadState.mLoadResults.Remove(loadResult);
        }
    }
    /// <summary>
    /// Releases a state in this order: dependency results collected by the wordy path (each
    /// recycled, which may tear down their own states), then caller results, then the shared asset,
    /// and last the map entry, so the next Load of this identity reads the bundle again.
    /// </summary>
    private void RecycleLoadState(XExtLoadState loadState)
    {
        // Load WordyLoader
        if (loadState.mRefResults != null)
        {
            for (int j = 0; j < loadState.mRefResults.Count; ++j)
            {
                Recycle(loadState.mRefResults[j]);
            }

            loadState.mRefResults.Clear();
        }

        if (loadState.mLoadResults != null)
        {
            for (int j = 0; j < loadState.mLoadResults.Count; ++j)
            {
                DestroyLoadResult(loadState.mLoadResults[j]);
            }

            loadState.mLoadResults.Clear();
        }

        if (loadState.mSingletonResult != null)
        {
            if (loadState.mSingletonResult is GameObject)
            {
                // 载入GameObject部分不做处理
                loadState.mSingletonResult = null;
            }
            else
            {
                // Non-GameObject assets such as textures and meshes are freed with
                // Resources.UnloadAsset.
                Resources.UnloadAsset((UnityEngine.Object)loadState.mSingletonResult);
            }

            loadState.mSingletonResult = null;
        }

        mLoadingStates.Remove(loadState.mIdentity);
    }


    /// <summary>
    /// On a load error the coroutine stops and the waiting results are marked finished with no result.
    /// </summary>
    protected IEnumerator OnLoad(XExtLoadState loadState)
    {
        // The bundle's main asset becomes the shared result of the state.
        WWW www = new WWW(XLauncher.Inst.mLostPath.GetResourcesPath(loadState.mIdentity));
        yield return www;

        if (!String.IsNullOrEmpty(www.error))
        {
            Debug.LogError(www.error);
            www.Dispose();
            for (int i = 0; i < loadState.mLoadResults.Count; ++i)
            {
                loadState.mLoadResults[i].mFinished = true;
            }
            yield break;
        }

        AssetBundle assetBundle = www.assetBundle;
        UnityEngine.Object mainAsset = assetBundle.mainAsset;
        loadState.mSingletonResult = mainAsset;
        // Unloading with false drops the bundle data but keeps mainAsset, which mSingletonResult
        // still holds.
        assetBundle.Unload(false);
        www.Dispose();

        SetLoadStateResult(loadState);
    }
    /// <summary>
    /// 对于Wordy GameObject不采用singleton方式
    /// </summary>
    /// <param name="loadState"></param>
    /// <returns></returns>
    protected IEnumerator OnLoadWordy(XExtLoadState loadState)
    {
        // mTotalCount is replaced with the real dependency count once RestoreNode has run.
        XExtWorkingLoadState state = new XExtWorkingLoadState();
        state.mIdentity = loadState.mIdentity;
        state.mTotalCount = int.MaxValue;
        state.mLoadState = loadState;

        WWW www = new WWW(XLauncher.Inst.mLostPath.GetResourcesPath(loadState.mIdentity));
        yield return www;

        if (!String.IsNullOrEmpty(www.error))
        {
            Debug.LogError(www.error);
            www.Dispose();
            yield break;
        }

        AssetBundle assetBundle = www.assetBundle;
        UnityEngine.Object mainAsset = assetBundle.mainAsset;
        assetBundle.Unload(false);
        www.Dispose();

        // The working state is stored in mArgs so it stays reachable from the load state.
        loadState.mArgs = new object[1];
        loadState.mArgs[0] = state;
        GameObject go = (GameObject)mainAsset;

        Dictionary<string, List<XResRecord>> resColl = new Dictionary<string, List<XResRecord>>();
        // Collects every resource path the hierarchy needs and merges all targets of one path into
        // one list, so each path is loaded once.
        RestoreNode(go.transform, resColl);

        // An XExtResList on the loaded object records each dependency as a key and object pair, in
        // the order the loads finish.
        state.mResList = go.AddComponent<XExtResList>();
        state.mResList.mContents = new UnityEngine.Object[resColl.Count];
        state.mResList.mKeys = new string[resColl.Count];
        state.mTotalCount = resColl.Count;

        IDictionaryEnumerator itor = resColl.GetEnumerator();
        bool next = itor.MoveNext();
        // Polls once per frame until every dependency coroutine has counted itself loaded; the
        // inner loop tops the number running back up to WORK_COUNT. With no dependencies the total
        // is zero and the loop is skipped.
        while (state.mCurrentLoaded < state.mTotalCount)
        {
            while (state.mWorking < WORK_COUNT && next)
            {
                StartCoroutine(CoLoadResource(state, (string)itor.Entry.Key, (List<XResRecord>)itor.Entry.Value));
                next = itor.MoveNext();
            }
            yield return null;
        }

        // The object is published only after every dependency is applied, so each instance made by
        // SetLoadResult already has its materials and meshes.
        loadState.mSingletonResult = mainAsset;
        SetLoadStateResult(loadState);
    }
    /// <summary>
    /// Runs up to its first yield inside StartCoroutine, so mWorking rises before OnLoadWordy
    /// checks it again. If the dependency is already loaded, Load fills the result at once and the
    /// wait loop is skipped.
    /// </summary>
    private IEnumerator CoLoadResource(XExtWorkingLoadState state, string path, List<XResRecord> recordList)
    {
        state.mWorking++;

        XExtLoadResult result = Load(path, XExtType.eExtType_Singleton);
        while (!result.mFinished)
        {
            yield return null;
        }

        UnityEngine.Object resObj = result.mResult as UnityEngine.Object;
        // A failed result is logged, and its targets keep whatever they had.
        if (resObj != null)
        {
			for(int i=0; i<recordList.Count; i++)
			{
				XResRecord record = recordList[i];
				switch(record.mResType)
				{
				case XResType.Material:
					// The cast follows the record type, a texture for material slots and a mesh
					// otherwise; an asset of another type throws InvalidCastException here.
					record.mMat.SetTexture(record.mPropertyName, (Texture)resObj);
					break;
				case XResType.Mesh:
					record.mMeshFilter.sharedMesh = (Mesh)resObj;
					break;
				case XResType.ParticlesMesh:
					record.mPSRender.mesh = (Mesh)resObj;
					break;
				}	
			}
        }
        else
        {
            Debug.LogError(string.Format("WordyLoader Res Error: {0}", path));
        }

        // The dependency result is kept on the owning state, so recycling that state recycles each
        // dependency.
        state.mLoadState.mRefResults.Add(result);
        // Slots are filled by completion count, not dictionary order, so index k holds the k-th
        // dependency to finish.
        state.mResList.mContents[state.mCurrentLoaded] = resObj;
        state.mResList.mKeys[state.mCurrentLoaded] = path;

        state.mWorking--;
        state.mCurrentLoaded++;
    }
    /// <summary>
    /// Rebuilds the materials recorded on one object, where each recorder names a shader and its
    /// saved properties. A recorder with no shader name, or whose shader is not found, leaves a
    /// null slot in mats. Texture properties get their offset and scale now; the texture itself is
    /// queued in texColl under its path for CoLoadResource to set.
    /// </summary>
    private void RestoreMaterials(GameObject go, Dictionary<string, List<XResRecord>> texColl)
    {
        XMaterialPropertyRecorder[] matRecorders = go.GetComponents<XMaterialPropertyRecorder>();
        if (matRecorders.Length == 0)
        {
            return;
        }

        Material[] mats = new Material[matRecorders.Length];
        for (int i = 0; i < matRecorders.Length; ++i)
        {
            if (String.IsNullOrEmpty(matRecorders[i].mShaderName))
            {
                continue;
            }
            Shader shader = Shader.Find(matRecorders[i].mShaderName);
            if (shader == null)
            {
                Debug.Log(string.Format("Shader Not Found: {0}, {1}", go.name, matRecorders[i].mShaderName));
            }
            else
            {
                Material mat;
                // A recorder seen before reuses its cached material, and the properties below
                // overwrite it.
                if (!mMatDict.TryGetValue(matRecorders[i], out mat))
                {
                    mat = new Material(shader);
                    mMatDict.Add(matRecorders[i], mat);
                }

                for (int j = 0; j < matRecorders[i].mPropHolders.Length; ++j)
                {
                    XMaterialPropertyHolder prop = matRecorders[i].mPropHolders[j];
                    switch (prop.mPropertyType)
                    {
                        case XShaderPropertyType.XType_Color:
                            mat.SetColor(prop.mPropertyName, prop.mColor);
                            break;
                        case XShaderPropertyType.XType_RangeFloat:
                        case XShaderPropertyType.XType_Float:
                            mat.SetFloat(prop.mPropertyName, prop.mFloat);
                            break;
                        case XShaderPropertyType.XType_Tex:
                            mat.SetTextureOffset(prop.mPropertyName, prop.mTextureOffset);
                            mat.SetTextureScale(prop.mPropertyName, prop.mTextureScale);
                            if (!String.IsNullOrEmpty(prop.mTexture))
                            {
                                List<XResRecord> texList;
                                if (!texColl.TryGetValue(prop.mTexture, out texList))
                                {
                                    texList = new List<XResRecord>();
                                    texColl.Add(prop.mTexture, texList);
                                }
                                XResRecord record = new XResRecord();
                                record.mResType = XResType.Material;
                                record.mMat = mat;
                                record.mPropertyName = prop.mPropertyName;
                                texList.Add(record);
                            }
                            break;
                        case XShaderPropertyType.XType_Vector:
                            mat.SetVector(prop.mPropertyName, prop.mVector);
                            mat.SetMatrix(prop.mPropertyName, prop.mMatrix);
                            break;
                        default:
                            break;

                    }
                }

                mats[i] = mat;
            }
        }


        // Slot order in mats matches recorder order. One recorder sets sharedMaterial and several
        // set sharedMaterials; with no renderer the object must carry a UIAtlas, which takes the
        // first material.
        Renderer renderer = go.renderer;
        if (renderer != null)
        {
            if (mats.Length == 1)
            {
                renderer.sharedMaterial = mats[0];
            }
            else
            {
                renderer.sharedMaterials = mats;
            }
        }
        else
        {
            UIAtlas atlas = go.GetComponent<UIAtlas>();
            if (atlas == null)
            {
                Debug.LogError(String.Format("{0} has no UIAtlas", go.name));
                return;
            }
            atlas.spriteMaterial = mats[0];
        }
    }
    /// <summary>
    /// Mesh paths are matched to MeshFilter components by index: path i goes to the i-th MeshFilter
    /// on the object. Empty paths are skipped.
    /// </summary>
    private void RestoreMeshFilters(GameObject go, Dictionary<string, List<XResRecord>> meshColl)
    {
        XMeshFilterRecorder meshRecorder = go.GetComponent<XMeshFilterRecorder>();
        if (meshRecorder == null)
        {
            return;
        }

        MeshFilter[] filters = go.GetComponents<MeshFilter>();
        for (int i = 0; i < meshRecorder.mPathRecord.Length; ++i)
        {
            if (!String.IsNullOrEmpty(meshRecorder.mPathRecord[i]))
            {
                List<XResRecord> resList;
                if (!meshColl.TryGetValue(meshRecorder.mPathRecord[i], out resList))
                {
                    resList = new List<XResRecord>();
                    meshColl.Add(meshRecorder.mPathRecord[i], resList);
                }
                resList.Add(new XResRecord() { mResType = XResType.Mesh, mMeshFilter = filters[i] });
            }
        }
    }
    /// <summary>
    /// Follows the same pattern for particle renderers: path i becomes the mesh of the i-th
    /// ParticleSystemRenderer, and empty paths are skipped.
    /// </summary>
    private void RestoreParticlesMesh(GameObject obj, Dictionary<string, List<XResRecord>> psMeshColl)
    {
        XParticleMeshRecorder psRecorder = obj.GetComponent<XParticleMeshRecorder>();
        if (psRecorder == null)
        {
            return;
        }

        ParticleSystemRenderer[] renders = obj.GetComponents<ParticleSystemRenderer>();
        
        for (int i = 0; i < psRecorder.mPathRecord.Length; ++i)
        {
            if (!String.IsNullOrEmpty(psRecorder.mPathRecord[i]))
            {
                List<XResRecord> resList;
                if (!psMeshColl.TryGetValue(psRecorder.mPathRecord[i], out resList))
                {
                    resList = new List<XResRecord>();
                    psMeshColl.Add(psRecorder.mPathRecord[i], resList);
                }
                resList.Add(new XResRecord() { mResType = XResType.ParticlesMesh, mPSRender = renders[i] });
            }
        }
    }

    /// <summary>
    /// Depth-first over the hierarchy, parent before children. All nodes share one resColl, so a
    /// path used by several nodes gets one load applied to each target.
    /// </summary>
    public void RestoreNode(Transform trans, Dictionary<string, List<XResRecord>> resColl)
    {
        RestoreMaterials(trans.gameObject, resColl);
        RestoreMeshFilters(trans.gameObject, resColl);
        RestoreParticlesMesh(trans.gameObject, resColl);

        // 对象的Component要保证在这个函数之后再使用
        for (int i = 0; i < trans.childCount; ++i)
        {
            Transform child = trans.GetChild(i);
            RestoreNode(child, resColl);
        }
    }

    public void SetLoadStateResult(XExtLoadState loadState)
    {
        for (int i = 0; i < loadState.mLoadResults.Count; ++i)
        {
            XExtLoadResult loadResult = loadState.mLoadResults[i];
            SetLoadResult(loadState, loadResult);
        }
    }
    private void SetLoadResult(XExtLoadState loadState, XExtLoadResult loadResult)
    {
        // Instantiate and wordy results each get their own copy of the loaded object; singleton
        // results share the asset itself.
        if (loadState.mExtType == XExtType.eExtType_Instantiate || loadState.mExtType == XExtType.eExtType_Wordy)
        {
            loadResult.mResult = GetInstResult(loadState);
        }
        else
        {
            loadResult.mResult = loadState.mSingletonResult;
        }

        loadResult.mFinished = true;
    }
    /// <summary>
    /// Clones the shared object; when it is not a GameObject, the as cast gives null.
    /// </summary>
    public object GetInstResult(XExtLoadState loadState)
    {
        return GameObject.Instantiate((UnityEngine.Object)loadState.mSingletonResult) as GameObject;
    }
}
