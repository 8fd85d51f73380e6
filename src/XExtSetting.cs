/*
 * Builds the file locations the client reads from and the writable data folder it writes to.
 * XExtLostPath.MakePath registers the instance as Inst and derives per-platform base paths for
 * resources, settings and Lua. Each base has a prefixed form and a plain form. MakePath then
 * builds two XExtSearchPath chains: the persistent document folder, its update/ and resources/
 * subfolders, and finally the packaged resources folder. The Get*Path methods send a relative path
 * through the matching chain, either letting it choose a level or naming one level by index.
 * XExtPersistentDataPathHelper finds a writable persistent folder, probing fixed Android locations
 * when Unity's default is not writable, and wraps file reads and writes that log failures and
 * return false or null.
 */
using System;
using System.IO;
using LitJson;
using UnityEngine;

/// <summary>
/// Fields ending in _NoPrefix hold plain paths, and their partners carry mPrefix. Inst stays null
/// until MakePath runs, and every Get*Path call depends on the search chains MakePath builds.
/// </summary>
public class XExtLostPath
{
    public string mResourcesPath;
    public string mResourcesPath_NoPrefix;
    public string mPCAppPath;
    public string mSettingPath_NoPrefix;
    public string oldSettingPath_NoPrefix;
    public string mSettingPath;
    public string mLuaPath_NoPrefix;
    public string mLuaPath;
    public string mDocumentPath_NoPrefix;
    public string mDocumentPath;
    public string mPrefix;

    private XExtSearchPath mSearchPath;
    private XExtSearchPath mSearchPath_NoPrefix;

    private static XExtLostPath mInstance;
    /// <summary>
    /// Returns whichever instance last ran MakePath; the constructor does not register anything.
    /// </summary>
    public static XExtLostPath Inst { get { return mInstance; } }

    public XExtLostPath()
    {
    }
    public void MakePath()
    {
        XExtLostPath.mInstance = this;

        // Used as the folder name under Resources/, so each runtime platform reads its own
        // resources subfolder.
        string platform = XLauncher.GetRuntimePlatform();

        mPrefix = "file://";
        // This prefixed document path is the one kept on the editors, iOS and Android. The Windows
        // and macOS player cases rebuild it with an extra slash.
        mDocumentPath_NoPrefix = XExtCompatibilityProxy.Inst.GetPersistentDataPath() + "/";
        mDocumentPath = EscapeUriString(mPrefix + mDocumentPath_NoPrefix);

        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
                {
                    // Goes three levels up from the data folder and appends lost_product/. For
                    // example, a dataPath of C:/Game/Bin/App/App_Data gives C:/Game/lost_product/.
                    string testPath = new DirectoryInfo(Application.dataPath).Parent.Parent.Parent.FullName.Replace('\\', '/') + "/lost_product/";
                    mDocumentPath = EscapeUriString(mPrefix + '/' + mDocumentPath_NoPrefix);

                    mPCAppPath = mPrefix + '/' + testPath;
                    mResourcesPath = mPCAppPath + "Resources/" + platform + "/";
                    mResourcesPath_NoPrefix = testPath + "Resources/" + platform + "/";

                    mSettingPath_NoPrefix = testPath;
                    mSettingPath = mPrefix + '/' + testPath;

                    mLuaPath_NoPrefix = testPath;
                    mLuaPath = mPrefix + '/' + testPath;
                    mPrefix += '/';
                }
                break;

            case RuntimePlatform.WindowsEditor:
                {
                    string testPath = new DirectoryInfo(Application.dataPath).Parent.Parent.Parent.FullName.Replace('\\', '/') + "/lost_product/";
                    mPCAppPath = mPrefix + testPath;
                    mResourcesPath = mPCAppPath + "Resources/" + platform + "/";
                    mResourcesPath_NoPrefix = testPath + "Resources/" + platform + "/";

                    mSettingPath_NoPrefix = testPath;
                    mSettingPath = mPrefix + testPath;

                    mLuaPath_NoPrefix = testPath;
                    mLuaPath = mPrefix + testPath;
                } break;

            case RuntimePlatform.OSXPlayer:
                {
                    string testPath = Path.GetDirectoryName(Application.dataPath) + "/";
                    mDocumentPath = EscapeUriString(mPrefix + '/' + mDocumentPath_NoPrefix);
                    mPCAppPath = mPrefix + '/' + testPath;
                    mResourcesPath = mPCAppPath + "Resources/" + platform + "/";

                    mSettingPath_NoPrefix = testPath;
                    mSettingPath = mPrefix + '/' + testPath;

                    mLuaPath_NoPrefix = testPath;
                    mLuaPath = mPrefix + '/' + testPath;
                    mPrefix += '/';
                }
                break;

            case RuntimePlatform.OSXEditor:
                {
                    string testPath = Path.GetDirectoryName(Application.dataPath) + "/";
                    mPCAppPath = mPrefix + testPath;
                    mResourcesPath = mPCAppPath + "Resources/" + platform + "/";

                    mSettingPath_NoPrefix = testPath;
                    mSettingPath = mPrefix + testPath;

                    mLuaPath_NoPrefix = testPath;
                    mLuaPath = mPrefix + testPath;
                }
                break;

            case RuntimePlatform.IPhonePlayer:
                {
                    mResourcesPath = Application.streamingAssetsPath + "/" + platform + "/";

                    mSettingPath_NoPrefix = Application.streamingAssetsPath + "/";
                    mSettingPath = Application.streamingAssetsPath + "/";

                    mLuaPath_NoPrefix = Application.streamingAssetsPath + "/";
                    mLuaPath = Application.streamingAssetsPath + "/";
                }
                break;

            case RuntimePlatform.Android:
                {
                    // Escaped once here, so both the prefixed and the plain Android forms carry
                    // the escaped text.
                    string unityAndroidStreamingAssets = EscapeUriString(Application.streamingAssetsPath);
                    mResourcesPath = mPrefix + unityAndroidStreamingAssets + "/" + platform + "/";
                    mResourcesPath_NoPrefix = unityAndroidStreamingAssets + "/" + platform + "/";

                    mSettingPath_NoPrefix = unityAndroidStreamingAssets + "/";
                    mSettingPath = mPrefix + unityAndroidStreamingAssets + "/";

                    mLuaPath_NoPrefix = unityAndroidStreamingAssets + "/";
                    mLuaPath = mPrefix + unityAndroidStreamingAssets + "/";
                }
                break;

            // Other platforms only log here; their base paths stay null, and MakePath still goes
            // on to build the search chains.
            default:
                Debug.LogError("not supported");
                break;
        }

        string debugMsg = "===================XExtLostPath===========================";

        debugMsg += '\n' + string.Format("mResourcesPath {0}", mResourcesPath);
        debugMsg += '\n' + string.Format("mResourcesPath_NoPrefix {0}", mResourcesPath_NoPrefix);
        debugMsg += '\n' + string.Format("mPCAppPath {0}", mPCAppPath);
        debugMsg += '\n' + string.Format("mSettingPath_NoPrefix {0}", mSettingPath_NoPrefix);
        debugMsg += '\n' + string.Format("mSettingPath {0}", mSettingPath);
        debugMsg += '\n' + string.Format("mLuaPath_NoPrefix {0}", mLuaPath_NoPrefix);
        debugMsg += '\n' + string.Format("mLuaPath {0}", mLuaPath);
        debugMsg += '\n' + string.Format("mDocumentPath_NoPrefix {0}", mDocumentPath_NoPrefix);
        debugMsg += '\n' + string.Format("mDocumentPath {0}", mDocumentPath);
        debugMsg += '\n' + string.Format("mPrefix {0}", mPrefix);
        Debug.Log(debugMsg);

        // Levels are added in the order Document, DocumentUpdate, DocumentResources, Resources,
        // matching SearchLevel values 0 to 3. GetPath casts those values to int, so reordering
        // these calls breaks explicit-level lookups.
        mSearchPath = new XExtSearchPath();
        mSearchPath.AddPath(mDocumentPath_NoPrefix, mDocumentPath);
        mSearchPath.AddPath(mDocumentPath_NoPrefix + "update/", mDocumentPath + "update/");
        mSearchPath.AddPath(mDocumentPath_NoPrefix + "resources/", mDocumentPath + "resources/");
        mSearchPath.AddPath(null, mResourcesPath);

        // Mirror chain for plain paths. The document levels pass their folder with null as the
        // second argument, and the last level passes null first and the plain resources path
        // second.
        mSearchPath_NoPrefix = new XExtSearchPath();
        mSearchPath_NoPrefix.AddPath(mDocumentPath_NoPrefix, null);
        mSearchPath_NoPrefix.AddPath(mDocumentPath_NoPrefix + "update/", null);
        mSearchPath_NoPrefix.AddPath(mDocumentPath_NoPrefix + "resources/", null);
        mSearchPath_NoPrefix.AddPath(null, mResourcesPath_NoPrefix);
    }

    /// <summary>
    /// Escapes only on Android, where Uri.EscapeUriString percent-encodes characters such as
    /// spaces: a/b c becomes a/b%20c. There a null input throws ArgumentNullException. Other
    /// platforms return the string unchanged.
    /// </summary>
    public string EscapeUriString(string uri)
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            return System.Uri.EscapeUriString(uri);
        }
        else
        {
            return uri;
        }
    }

    public enum ResourceType
    {
        Resources,
        Setting,
        Lua,
    }

    /// <summary>
    /// The first four values double as indexes into the search chains, so their order must match
    /// the AddPath calls in MakePath. Auto selects the other branch in GetPath and GetPath_NoPrefix
    /// and is never cast to an index.
    /// </summary>
    public enum SearchLevel
    {
        Document,
        DocumentUpdate,
        DocumentResources,
        Resources,
        Auto,
    }

    /// <summary>
    /// These six helpers always use Auto. The prefixed variants return strings passed through
    /// EscapeUriString, and the _NoPrefix variants return plain paths.
    /// </summary>
    public string GetResourcesPath(string path)
    {
        return GetPath(path, ResourceType.Resources);
    }

    public string GetResourcesPath_NoPrefix(string path)
    {
        return GetPath_NoPrefix(path, ResourceType.Resources);
    }

    public string GetSettingPath(string path)
    {
        return GetPath(path, ResourceType.Setting);
    }

    public string GetSettingPath_NoPrefix(string path)
    {
        return GetPath_NoPrefix(path, ResourceType.Setting);
    }

    public string GetLuaPath(string path)
    {
        return GetPath(path, ResourceType.Lua);
    }

    public string GetLuaPath_NoPrefix(string path)
    {
        return GetPath_NoPrefix(path, ResourceType.Lua);
    }

    /// <summary>
    /// Resources lookups pass null as the second argument, while Lua and Setting pass their
    /// prefixed base path, so only those two give the chain a base. The result is escaped on
    /// Android. MakePath must have run first, or mSearchPath is null.
    /// </summary>
    public string GetPath(string path, ResourceType resourceType, SearchLevel searchLevel = SearchLevel.Auto)
    {
        if (searchLevel == SearchLevel.Auto)
        {
            switch (resourceType)
            {
                case ResourceType.Resources:
                    {
                        return EscapeUriString(mSearchPath.TryGetAvailableFile(path, null));
                    }

                case ResourceType.Lua:
                    {
                        return EscapeUriString(mSearchPath.TryGetAvailableFile(path, mLuaPath));
                    }

                case ResourceType.Setting:
                    {
                        return EscapeUriString(mSearchPath.TryGetAvailableFile(path, mSettingPath));
                    }

                // Reached only by a ResourceType outside the three declared values, such as a cast
                // integer.
                default:
                    return string.Empty;
            }
        }
        else
        {
            // The level is cast to its index. For example, SearchLevel.DocumentUpdate asks the
            // chain for entry 1, the document update/ folder.
            switch (resourceType)
            {
                case ResourceType.Resources:
                    {
                        return EscapeUriString( mSearchPath.GetFile((int)searchLevel, path, null));
                    }

                case ResourceType.Lua:
                    {
                        return EscapeUriString( mSearchPath.GetFile((int)searchLevel, path, mLuaPath));
                    }

                case ResourceType.Setting:
                    {
                        return EscapeUriString(mSearchPath.GetFile((int)searchLevel, path, mSettingPath));
                    }

                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// Same routing as GetPath but over the plain chain, with the _NoPrefix Lua and setting bases
    /// and no escaping.
    /// </summary>
    public string GetPath_NoPrefix(string path, ResourceType resourceType, SearchLevel searchLevel = SearchLevel.Auto)
    {
        if (searchLevel == SearchLevel.Auto)
        {
            switch (resourceType)
            {
                case ResourceType.Resources:
                    {
                        return mSearchPath_NoPrefix.TryGetAvailableFile(path, null);
                    }

                case ResourceType.Lua:
                    {
                        return mSearchPath_NoPrefix.TryGetAvailableFile(path, mLuaPath_NoPrefix);
                    }

                case ResourceType.Setting:
                    {
                        return mSearchPath_NoPrefix.TryGetAvailableFile(path, mSettingPath_NoPrefix);
                    }

                default:
                    return string.Empty;
            }
        }
        else
        {
            switch (resourceType)
            {
                case ResourceType.Resources:
                    {
                        return mSearchPath_NoPrefix.GetFile((int)searchLevel, path, null);
                    }

                case ResourceType.Lua:
                    {
                        return mSearchPath_NoPrefix.GetFile((int)searchLevel, path, mLuaPath_NoPrefix);
                    }

                case ResourceType.Setting:
                    {
                        return mSearchPath_NoPrefix.GetFile((int)searchLevel, path, mSettingPath_NoPrefix);
                    }

                default:
                    return string.Empty;
            }
        }
    }
}

/// <summary>
/// Caches the first writable fallback folder it finds in mPersistentDataPath. Unity's own
/// persistent path is returned but never cached, so it is re-tested for writability on each access.
/// </summary>
public class XExtPersistentDataPathHelper
{
    private string mPersistentDataPath;

    public XExtPersistentDataPathHelper()
    {

    }

    #region TryWrite

    /// <summary>
    /// Tests writability by creating and deleting a file with a random name. A missing folder or
    /// any exception counts as not writable.
    /// </summary>
    private bool IsDirectoryWritable(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;

            var file = Path.Combine(path, Path.GetRandomFileName());
            using (var fs = File.Create(file, 1)) { }
            File.Delete(file);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Joins the parts into an absolute path from the root; with '/' as separator,
    /// ("data","data",pkg,"files") gives /data/data/pkg/files. The parent folder must already
    /// exist, and only the last folder is created. A null array or any exception gives null.
    /// </summary>
    private string GetPersistentDataPathAllow(params string[] extraPath)
    {
        try
        {
            if (extraPath == null)
            {
                return null;
            }

            var path = Path.DirectorySeparatorChar + string.Join("" + Path.DirectorySeparatorChar, extraPath);
            if (!Directory.GetParent(path).Exists)
            {
                return null;
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if (!IsDirectoryWritable(path))
            {
                Debug.LogWarning("PersistentData Path not writable: " + path);
                return null;
            }

            Debug.LogWarning("Persitent path is writable" + path);
            return path;
        }
        catch
        {
            return null;
        }
    }

    public string PersistentDataPath
    {
        get
        {
            // Probing happens only while the cache is empty, so once a fallback folder is found,
            // later accesses return it directly.
            if (string.IsNullOrEmpty(mPersistentDataPath))
            {
                if (IsDirectoryWritable(Application.persistentDataPath))
                {
                    return Application.persistentDataPath;
                }

                // Default package name, used when the activity call below throws.
                var packageName = "com.VelriVel.Lost";
                try
                {
                    // Asks the current Unity activity for its package name, so the probed folders
                    // are named after the running app.
                    var activity = (new AndroidJavaClass("com.unity3d.player.UnityPlayer")).GetStatic<AndroidJavaObject>("currentActivity");
                    packageName = activity.Call<string>("getPackageName");
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message);
                }

                if (!string.IsNullOrEmpty(packageName))
                {
                    // Candidates are tried in order, starting with external storage, then internal
                    // app data, then sdcard mount points. The first writable one is cached and
                    // returned.
                    mPersistentDataPath = GetPersistentDataPathAllow("storage", "emulated", "0", "Android", "data", packageName, "files");
                    if (!string.IsNullOrEmpty(mPersistentDataPath))
                    {
                        return mPersistentDataPath;
                    }

                    mPersistentDataPath = GetPersistentDataPathAllow("data", "data", packageName, "files");
                    if (!string.IsNullOrEmpty(mPersistentDataPath))
                    {
                        return mPersistentDataPath;
                    }

                    mPersistentDataPath = GetPersistentDataPathAllow("storage", "sdcard0", "Android", "data", packageName, "files");
                    if (!string.IsNullOrEmpty(mPersistentDataPath))
                    {
                        return mPersistentDataPath;
                    }

                    mPersistentDataPath = GetPersistentDataPathAllow("storage", "sdcard0", "Android", "data", packageName, "files");
                    if (!string.IsNullOrEmpty(mPersistentDataPath))
                    {
                        return mPersistentDataPath;
                    }

                    mPersistentDataPath = GetPersistentDataPathAllow("mnt", "sdcard", "Android", "data", packageName, "files");
                }
                else
                {
                    Debug.LogError("packageName is null");
                }

                // If every candidate fails, the cache stays null and null is returned, so the next
                // access probes again.
                if (!string.IsNullOrEmpty(mPersistentDataPath))
                {
                    return mPersistentDataPath;
                }

            }
            return mPersistentDataPath;
        }
    }

    /// <summary>
    /// Logs only when both messages are non-empty; otherwise the failure passes without a log line.
    /// </summary>
    private void ShowExceptionMessage(string personalMessage, string exceptionMessage, string targetPath)
    {
        if (string.IsNullOrEmpty(personalMessage) || string.IsNullOrEmpty(exceptionMessage))
        {
            return;
        }

        Debug.LogError(personalMessage + " " + targetPath + '\n' + exceptionMessage);
    }

    /// <summary>
    /// Creates any missing parent folders, then creates or truncates the file and writes count
    /// bytes of data starting at offset. For example, offset 2 and count 3 write data[2] through
    /// data[4]. An empty path or any exception returns false, with the exception logged.
    /// </summary>
    public bool WriteBytes(string path, byte[] data, int offset, int count)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            var directoryName = Path.GetDirectoryName(path);
            if (directoryName != null && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                file.Write(data, offset, count);
                file.Close();
            }
            return true;
        }
        catch (FileNotFoundException e)
        {
            ShowExceptionMessage("not found path ", e.Message, path);
            return false;
        }
        catch (System.UnauthorizedAccessException e)
        {
            ShowExceptionMessage("unauthorized access path", e.Message, path);
            return false;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Same folder creation and error handling as WriteBytes, but the file ends up holding exactly
    /// one byte.
    /// </summary>
    public bool WriteByte(string path, byte data)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        try
        {
            var directoryName = Path.GetDirectoryName(path);
            if (directoryName != null && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                file.WriteByte(data);
                file.Close();
            }
            return true;
        }
        catch (FileNotFoundException e)
        {
            ShowExceptionMessage("not found path ", e.Message, path);
            return false;
        }
        catch (System.UnauthorizedAccessException e)
        {
            ShowExceptionMessage("unauthorized access path", e.Message, path);
            return false;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            return false;
        }
    }
    #endregion

    /// Read ///
    public byte[] ReadData(string path)
    {
        // Returns null for an empty path or a missing file before opening anything. Otherwise it
        // reads the file into an array sized to its length, and any exception is logged and gives
        // null.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        try
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var data = new byte[file.Length];
                file.Read(data, 0, data.Length);
                file.Close();
                return data;
            }
        }
        catch (FileNotFoundException e)
        {
            ShowExceptionMessage("not found path ", e.Message, path);
            return null;
        }
        catch (System.UnauthorizedAccessException e)
        {
            ShowExceptionMessage("unauthorized access path", e.Message, path);
            return null;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            return null;
        }
    }
}
