/*
 * Reads UI configuration tables into memory and answers lookups on them. LoadConfig fills
 * mUISettings with one XExtUISetting per row of the UI setting table, keyed by UI name. It then
 * fills mPreloadList from the preload table, and GetUISetting and GetUIPreload only find data
 * after that call. Clear empties both along with mUIEffectHideMap, and a later LoadConfig fills
 * them again. Columns that hold several values are '|'-separated lists, split into parallel name
 * and path lists.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using Analyze90;

/// <summary>
/// Holds the values of one row of the UI setting table, as filled by LoadUISetting.
/// </summary>
public class XExtUISetting
{
    public string mUIName; //UI名字
    public string mSide; //显示方向
    public float mOffsetX; //UI显示偏移
    public float mOffsetY; //UI显示偏移
    public float mOffsetZ; //UI显示偏移
    public bool mHasModel; //是否有模型绘制
    public bool mDestroyAfterClose; //界面关闭时销毁
    public XUIDethLayerType mLayerType; //界面深度绘制层级
    /// <summary>
    /// Names split from the Texture column, kept in table order.
    /// </summary>
    public List<string> mTextureNameList = new List<string>();
    /// <summary>
    /// The name at index k of this list has its path at index k of mPreloadAtlasPathList. The same
    /// holds for mAtlasNameList and mAtlasPathList, because each pair is appended in the same loop.
    /// </summary>
    public List<string> mPreloadAtlasNameList = new List<string>(); //界面所预设资源
    public List<string> mPreloadAtlasPathList = new List<string>(); //界面预设资源路径
    public List<string> mAtlasNameList = new List<string>(); //界面异步加载资源
    public List<string> mAtlasPathList = new List<string>(); //界面异步资源路径
}

/// <summary>
/// Describes one row of the preload table; mName is the file name of mFile without its folder or
/// extension.
/// </summary>
public class XExtUIPreload
{
    public enum XPreloadType
    {
        emUnknown = 0,
        emAltas,
        emFont,
    }
    
    public enum XPreloadPriority
    {
        eHight = 1,
        eNormal = 2,
        eLow = 4,
    }
    
    public string mFile;
    public string mName;
    public XPreloadType mPreloadType;
    public XPreloadPriority mPriority;
    public bool mDontDestroyWhenNoRef; //在释放资源的时候是否引用计数为0时就不销毁
}

public class XExtUIConfig
{
    private readonly string UI_SETTING_TABLE = "setting/ui_setting.bytes";
    private readonly string UI_PRELOAD_TABLE = "setting/ui_preload.bytes";
    /// <summary>
    /// Keyed by UIName; for a name that is not present, GetUISetting returns null.
    /// </summary>
    public Dictionary<string, XExtUISetting> mUISettings = new Dictionary<string, XExtUISetting>();
    public List<XExtUIPreload> mPreloadList = new List<XExtUIPreload>();
    //另外的地方配特效打开部分UI需要隐藏部分UI？本来应该是在UI自身表里配置，但后来场景的显示也会在这里通知UI特效显示
    public Dictionary<string, List<string>> mUIEffectHideMap = new Dictionary<string, List<string>>();

    public XExtUIConfig() { }

    //加载UI默认配置表
    public void LoadConfig()
    {
        // Settings load before the preload list. Calling this twice without Clear overwrites
        // settings by name but appends every preload row a second time.
        LoadUISetting();
        LoadPreloadList();
    }

    //反初始化（仅清理数据）
    public void Clear()
    {
        mUISettings.Clear();
        mPreloadList.Clear();
        mUIEffectHideMap.Clear();
    }

    /// <summary>
    /// UI界面配置
    /// </summary>
    private void LoadUISetting()
    {
        XExtTabFile uiFile = new XExtTabFile(UI_SETTING_TABLE);
        // Starts at row 3 and reads up to GetHeight inclusive.
        for (int i = 3; i <= uiFile.GetHeight(); ++i)
        {
            XExtUISetting item = new XExtUISetting();
            string uiName = uiFile.GetString(i, "UIName");
            item.mUIName = uiName;
            item.mSide = uiFile.GetString(i, "AnchorSide");
            item.mOffsetX = uiFile.GetFloat(i, "OffsetX");
            item.mOffsetY = uiFile.GetFloat(i, "OffsetY");
            item.mOffsetZ = uiFile.GetFloat(i, "OffsetZ");
            item.mHasModel = uiFile.GetBool(i, "HasModel");
            item.mDestroyAfterClose = uiFile.GetBool(i, "DestroyAfterClose");
            // Matching is exact and case-sensitive. Any other text, empty included, logs an error
            // and leaves mLayerType at the enum's default value.
            string layerType = uiFile.GetString(i, "DepthLayer");
            if (layerType == "Bottom")
            {
                item.mLayerType = XUIDethLayerType.XUI_BOTTOM_LAYER;
            }
            else if (layerType == "Normal")
            {
                item.mLayerType = XUIDethLayerType.XUI_NOMAL_LAYER;
            }
            else if (layerType == "Top")
            {
                item.mLayerType = XUIDethLayerType.XUI_TOP_LAYER;
            }
            else if (layerType == "Fight_1")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT1_LAYER;
            }
            else if (layerType == "Fight_2")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT2_LAYER;
            }
            else if (layerType == "Fight_3")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT3_LAYER;
            }
            else if (layerType == "Fight_4")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT4_LAYER;
            }
            else if (layerType == "Fight_5")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT5_LAYER;
            }
            else if (layerType == "Fight_6")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT6_LAYER;
            }
            else if (layerType == "Fight_7")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT7_LAYER;
            }
            else if (layerType == "Fight_8")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT8_LAYER;
            }
            else if (layerType == "Fight_9")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT9_LAYER;
            }
            else if (layerType == "Fight_10")
            {
                item.mLayerType = XUIDethLayerType.XUI_FIGHT10_LAYER;
            }
            else if (layerType == "Loading")
            {
                item.mLayerType = XUIDethLayerType.XUI_LOADING_LAYER;
            }
            else
            {
                Debug.LogError(string.Format("XExtUIConfig not such layer {0}", layerType));
            }
            //纹理配置是放在JpgConfig里的
            string preLoadTextureNames = uiFile.GetString(i, "Texture");
            if (preLoadTextureNames != string.Empty)
            {
                // Split keeps empty pieces, so "a||b" adds an empty name between a and b.
                string[] texNameArray = preLoadTextureNames.Split(new char[]{'|'});
                for (int k = 0; k < texNameArray.Length; ++k)
                {
                    item.mTextureNameList.Add(texNameArray[k]);
                }
            }
            //atlas配置
            string atlasNames = uiFile.GetString(i, "PreloadAtlas");
            if (atlasNames != string.Empty)
            {
                string[] atlasNameArray = atlasNames.Split(new char[]{'|'});
                for (int k = 0; k < atlasNameArray.Length; ++k)
                {
                    item.mPreloadAtlasNameList.Add(atlasNameArray[k]);
                    // Each atlas name becomes a path under UI/Preload with a .lost extension, for
                    // example "Bag" gives "UI/Preload/Bag.lost".
                    item.mPreloadAtlasPathList.Add(string.Format("UI/Preload/{0}.lost", atlasNameArray[k]));
                }
            }

            // Reuses atlasNames for the asynchronously loaded atlases, with the same name-to-path
            // rule.
            atlasNames = uiFile.GetString(i, "Atlas");
            if (atlasNames != string.Empty)
            {
                string[] atlasNameArray = atlasNames.Split(new char[]{'|'});
                for (int k = 0; k < atlasNameArray.Length; ++k)
                {
                    item.mAtlasNameList.Add(atlasNameArray[k]);
                    item.mAtlasPathList.Add(string.Format("UI/Preload/{0}.lost", atlasNameArray[k]));
                }
            }

            // The indexer replaces any earlier row with the same UIName, so the last such row
            // wins.
            mUISettings[uiName] = item; //将界面名字作为Key
        }
    }

    //预加载资源配置
    private void LoadPreloadList()
    {
        XExtTabFile loadFile = new XExtTabFile(UI_PRELOAD_TABLE);
        string tmpType = string.Empty;
        string tmpPriority = string.Empty;
        // This table starts at row 2, one row earlier than the UI setting table.
        for (int i = 2; i <= loadFile.GetHeight(); ++i)
        {
            XExtUIPreload item = new XExtUIPreload();
            item.mFile = loadFile.GetString(i, "Preload");
            tmpType = loadFile.GetString(i, "Type");
            tmpPriority = loadFile.GetString(i, "Priority");
            item.mDontDestroyWhenNoRef = loadFile.GetBool(i, "DontDestroyWhenNoRef");
            // For example "UI/Preload/Common.lost" gives the name "Common", which is what
            // GetUIPreload matches against.
            item.mName = Path.GetFileNameWithoutExtension(item.mFile);
            // Type and Priority use exact, case-sensitive comparisons. An unrecognised type
            // becomes emUnknown, and any priority other than High or Normal, empty included,
            // becomes eLow.
            if (tmpType.Equals("Atlas")) item.mPreloadType = XExtUIPreload.XPreloadType.emAltas;
            else if (tmpType.Equals("Font")) item.mPreloadType = XExtUIPreload.XPreloadType.emFont;
            else item.mPreloadType = XExtUIPreload.XPreloadType.emUnknown;
            if (tmpPriority.Equals("High")) item.mPriority = XExtUIPreload.XPreloadPriority.eHight;
            else if (tmpPriority.Equals("Normal")) item.mPriority = XExtUIPreload.XPreloadPriority.eNormal;
            else item.mPriority = XExtUIPreload.XPreloadPriority.eLow;
            mPreloadList.Add(item);
        }
    }

    public XExtUISetting GetUISetting(string uiName)
    {
        XExtUISetting item = null;
        mUISettings.TryGetValue(uiName, out item);
        return item;
    }

    public XExtUIPreload GetUIPreload(string preloadName)
    {
        XExtUIPreload preload = null;
        // Linear search in table order: the first item whose mName matches is returned, or null
        // when none does.
        for (int i = 0; i < mPreloadList.Count; ++i)
        {
            XExtUIPreload item = mPreloadList[i];
            if (item.mName == preloadName)
            {
                preload = item;
                break;
            }
        }
        return preload;
    }
}
