/*
 * Checks for and applies resource updates in three phases that must run in order. Setup reads the
 * packaged, document and last-run resource versions and the package type. TryCleanupUpdateFiles
 * then deletes update or resources folders that are stale or half extracted, and TryUpdate and
 * DownloadUpdate each start a coroutine. DoUpdate fetches info files from UpdateUrl and fills
 * mUpdateList with at most a full-resource and a difference request, or a single APK request when
 * the installed version has expired. CoDownloadUpdate downloads each request into one shared
 * progress bar, extracts archives or installs the APK, and reports through its callback; failures
 * open the launcher's update panel instead.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using LitJson;

public class XResUpdate
{
    /// <summary>
    /// Holds a dotted version string; RefreshVersion takes its third dot-separated part as the
    /// number, so "1.2.345" gives 345.
    /// </summary>
    private const string BUNDLE_DATA_FILE = "bundle_version.txt";
    /// <summary>
    /// Written with the resources version on every cleanup, so on the next start a missing file
    /// means a fresh install and a different number means the app's packaged resources changed.
    /// </summary>
    private const string REAL_VERSION_FILE = "real_version.txt";

    private static XResUpdate mInstance;
    public static string UpdateUrl;

    private XPackageType mCurPackageType;
    /// <summary>
    /// Polled once a second by CoDownloadUpdate while off Wi-Fi; the update panel's OK button sets
    /// it.
    /// </summary>
    public bool mUpdateMark; // true: use mobile net; false: not use mobile net

    /// <summary>
    /// Version numbers of the bundle file as found in the document update folder, the document
    /// resources folder and the packaged resources, each 0 when that file is missing or cannot be
    /// parsed.
    /// </summary>
    private int mDocumentUpdateVersion;
    private int mDocumentResourcesVersion;
    private int mResourcesVersion;

    /// <summary>
    /// Version recorded in real_version.txt by the previous run, or 0 when that file is absent or
    /// not a number.
    /// </summary>
    private int mLastResourcesVersion;

    /// <summary>
    /// Set by TryUpdate and called by CheckUpdateFinish, with true when mUpdateList holds requests.
    /// </summary>
    private ResUpdateDelegate mUpdateFinishCallback;

    /// <summary>
    /// Built by DoUpdate and consumed by CheckUpdateFinish and CoDownloadUpdate; its order sets the
    /// order of downloads and extraction, so a full-resource pack is extracted before the
    /// difference pack.
    /// </summary>
    private List<XUpdateRequest> mUpdateList = new List<XUpdateRequest>();

    private string mErrMark = String.Empty;

    /// <summary>
    /// One hasher instance is shared by every GetMD5 call.
    /// </summary>
    private static MD5 md5 = new MD5CryptoServiceProvider();
    private static char[] splitSeparator = new char[] { '|' };

    #region residentfiles
    private delegate void FinishDownloadHandler(WWW www);
    #endregion // residentfiles

    #region property
    /// <summary>
    /// Target version from the remote settings; 0 makes DoUpdate skip the update check.
    /// </summary>
    public int ServerNewerVersion
    {
        get;
        set;
    }

    /// <summary>
    /// Third part of the bundle version found at the Auto search level, or 0 if that read fails.
    /// </summary>
    public int CurrentVersion
    {
        get;
        private set;
    }

    public string BundleVersion
    {
        get;
        private set;
    }
    #endregion // property

    #region singleton
    public static XResUpdate Inst
    {
        get
        {
            if (mInstance == null)
            {
                mInstance = new XResUpdate();
            }
            return mInstance;
        }
    }

    private XResUpdate()
    {
    }
    #endregion // singleton

    #region main
    /// <summary>
    /// Must follow Setup, since every check reads the version fields Setup loaded.
    /// </summary>
    public void TryCleanupUpdateFiles()
    {
        // A full package never keeps a document resources folder. A small one keeps it only while
        // its version matches the packaged resources, so document 40 against packaged 41 deletes
        // it.
        if (mCurPackageType != XPackageType.Small)
        {
            DelDirectory("resources");
        }
        else
        {
            if (mDocumentResourcesVersion > 0 && mDocumentResourcesVersion != mResourcesVersion)
            {
                DelDirectory("resources");
            }
        }

        // A fresh install or a changed packaged resources version removes every downloaded update,
        // resources folder and downloaded APK.
        if (!File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + REAL_VERSION_FILE))
        {
            // fresh installed
            ClearUpdateFiles();
        }
        else if (mLastResourcesVersion != mResourcesVersion)
        {
            // updated
            Debug.Log("Resources Version Updated");
            ClearUpdateFiles();
        }

        // CoDownloadUpdate writes this marker before extracting and moves it to local.info only
        // after a successful extraction, so finding it means the last extraction was interrupted
        // or failed.
        if (File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update_processing.info"))
        {
            DelDirectory("update");
        }
        else
        {
            // Without a marker the folder is kept only when its bundle version and local.info
            // agree; a version without local.info, or local.info without a version, removes it.
            if (mDocumentUpdateVersion > 0)
            {
                if (!File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update/local.info"))
                {
                    DelDirectory("update");
                }
            }
            else
            {
                if (File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update/local.info"))
                {
                    DelDirectory("update");
                }
            }
        }

        // The same marker rules as for the update folder, applied to the resources folder.
        if (File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "resources_processing.info"))
        {
            DelDirectory("resources");
        }
        else
        {
            if (mDocumentResourcesVersion > 0)
            {
                if (!File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "resources/local.info"))
                {
                    DelDirectory("resources");
                }
            }
            else
            {
                if (File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "resources/local.info"))
                {
                    DelDirectory("resources");
                }
            }
        }

        // Recorded after the cleanup so that the next start compares against this run's packaged
        // version.
        SaveToDocument(REAL_VERSION_FILE, mResourcesVersion.ToString());

        XLauncher.CreatePathIfNeed(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update");

        // Reread because the deletions above change which bundle files the document search levels
        // find.
        RefreshVersion();
    }

    public void Setup()
    {
        LoadUpdateVersion();
    }

    public void Clear()
    {
    }

    /// <summary>
    /// A null text updates the bar only and leaves the current tip showing.
    /// </summary>
    private void SetProgress(float progress, string text)
    {
        XLauncher.Inst.ExtLoading.SetNormalProgress(progress);
        if (text != null)
        {
            XLauncher.Inst.ExtLoading.SetProgressTips(text);
        }
    }
    #endregion // main

    #region file-related
    /// <summary>
    /// Both overloads write under the document path; the byte overload does nothing for null data.
    /// </summary>
    public static void SaveToDocument(string filename, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        XExtCompatibilityProxy.Inst.PersistentDataPathWriteBytes(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename, bytes, 0, bytes.Length);
    }

    public static void SaveToDocument(string filename, byte[] data)
    {
        if (data != null)
        {
            XExtCompatibilityProxy.Inst.PersistentDataPathWriteBytes(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename, data, 0, data.Length);
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for a failed read, and callers treat either as no
    /// local info.
    /// </summary>
    public static string LoadFromDocumentToString(string filename)
    {
        if (!File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename))
        {
            return null;
        }

        var bytes = XExtCompatibilityProxy.Inst.PersistentDataPathReadData(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename);
        if (bytes == null)
        {
            return null;
        }

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Replaces an existing destination, and does nothing when the source is missing.
    /// </summary>
    private void MoveDocument(string from, string to)
    {
        string filefrom = XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + from;
        string fileto = XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + to;

        if (File.Exists(filefrom))
        {
            if (File.Exists(fileto))
            {
                File.Delete(fileto);
            }
            File.Move(filefrom, fileto);
        }
    }

    /// <summary>
    /// Missing files count as 0 bytes, which GetUpdateNeedSize relies on for downloads that have
    /// not started.
    /// </summary>
    public static long GetFileSize(string filename)
    {
        if (!File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename))
        {
            return 0;
        }

        System.IO.FileInfo fi = new System.IO.FileInfo(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename);
        return fi.Length;
    }

    public static void DelDocument(string filename)
    {
        if (File.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename))
        {
            File.Delete(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + filename);
        }
    }

    public static void DelDirectory(string dirname)
    {
        if (Directory.Exists(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + dirname))
        {
            Directory.Delete(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + dirname, true);
        }
    }

    /// <summary>
    /// Creates each parent folder of a slash-separated path and skips the last part as the file
    /// name, so "a/b/c.txt" creates "a/" and then "a/b/".
    /// </summary>
    private void CreatePathIfNeedFromFilePath(string filepath)
    {
        var parts = filepath.Split('/');
        var path = string.Empty;
        for (int i = 0; i != parts.Length - 1; ++i)
        {
            path = path + parts[i] + "/";
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
        }
    }

    /// <summary>
    /// Formats bytes as megabytes with two decimals, so 1572864 becomes "1.50MB".
    /// </summary>
    private static string GetHumanReadSizeStr(long s)
    {
        return XResUpdate.GetHumanReadSize(s).ToString("0.00") + "MB";
    }

    private static double GetHumanReadSize(float s)
    {
        return s / (1024.0 * 1024.0);
    }

    /// <summary>
    /// Failures are only logged and do not stop the caller.
    /// </summary>
    private static void ClearUpdateFiles()
    {
        try
        {
            Debug.Log("ClearUpdateFiles");
            DelDirectory("update");
            DelDirectory("resources");
            DelDocument(".update.auth");
            DelDocument("full.apk");
            DelDocument("full.apk.dl");
        }
        catch (System.Exception e)
        {
            Debug.Log(e.Message);
        }
    }

    /// <summary>
    /// Counts both the archive and its unpacked size for each request, since the pack and its
    /// extracted files both stay on disk until the final cleanup. Existing save files are returned
    /// separately so that CheckUpdateFinish subtracts bytes already downloaded: Size 50 MB,
    /// PackSize 20 MB and 5 MB saved give 70 MB and 5 MB.
    /// </summary>
    private void GetUpdateNeedSize(ref long needSize, ref long existsFileSize)
    {
        long s = 0;
        long e = 0;
        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            s += mUpdateList[i].updateInfo.Size;
            s += mUpdateList[i].updateInfo.PackSize;
            e += GetFileSize(mUpdateList[i].savePath);
        }
        needSize = s;
        existsFileSize = e;
    }

    /// <summary>
    /// Sums archive sizes only; this total is the denominator of the download progress slices and
    /// the size shown in the mobile-data prompt.
    /// </summary>
    private void GetUpdateTotleSize(ref long needSize)
    {
        long s = 0;
        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            s += mUpdateList[i].updateInfo.PackSize;
        }
        needSize = s;
    }

    /// <summary>
    /// An empty list skips the space check and reports false. When space is short,
    /// CheckAvailableSpace opens the panel and this method returns before the callback.
    /// </summary>
    private void CheckUpdateFinish()
    {
        if (mUpdateList.Count > 0)
        {
            long needSize = 0;
            long existsFileSize = 0;
            GetUpdateNeedSize(ref needSize, ref existsFileSize);
            if (!this.CheckAvailableSpace(needSize - existsFileSize))
            {
                // not enough space!
                return;
            }
        }
        mUpdateFinishCallback(mUpdateList.Count > 0, String.Empty);
    }

    /// <summary>
    /// Each exit either reports through CheckUpdateFinish or leaves an update panel open; exits
    /// after a failed info fetch rely on the panel that CoLoadUpdateResInfo opened.
    /// </summary>
    private IEnumerator DoUpdate()
    {
        bool needUpdate = true;

        mUpdateList.Clear();

        // With updates disabled remotely or no server version, it reports a skip with an empty
        // list.
        if (!XExtRemoteSetting.Inst.UpdateEnabled 
            || ServerNewerVersion == 0)
        {
            XExtReportManager.OnCheckVersionSucceed(CurrentVersion, ServerNewerVersion, "skip");
            CheckUpdateFinish();
            yield break;
        }

        XLauncher.CreatePathIfNeed(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update");

        // Only a small package downloads the full resources set into the document resources
        // folder, using an info file named by platform and packaged resources version, such as
        // UpdateUrl followed by Android_41.info.
        if (mCurPackageType == XPackageType.Small)
        {
            string fullResourcePath = XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "resources";
            string fullInfoUrl = string.Format("{0}{1}_{2}.info", UpdateUrl, XLauncher.GetRuntimePlatform(), mResourcesVersion);
            var fullInfoState = StartLoadUpdateResInfo(fullInfoUrl);

            while (!fullInfoState.isDone)
            {
                yield return null;
            }

            // A null result means the fetch or the parse failed, and the failed panel is already
            // open.
            if (fullInfoState.result == null)
            {
                yield break;
            }

            XUpdateResInfo localResInfo = null;
            // check local version exists and mismatch
            bool needDownload = false;
            string localResInfoStr = LoadFromDocumentToString("resources/local.info");
            if (localResInfoStr != null)
            {
                localResInfo = new XUpdateResInfo(localResInfoStr);
                if (localResInfo.UUID != fullInfoState.result.UUID)
                {
                    needDownload |= needUpdate;
                }
            }
            // A UUID that differs from the local one, or a document resources version other than
            // the packaged one, forces a fresh full download.
            if (mDocumentResourcesVersion != mResourcesVersion)
            {
                needDownload |= needUpdate;
            }

            if (needDownload)
            {
                // The existing resources folder is removed now, before any download starts, and is
                // recreated empty as the extraction target.
                DelDirectory("resources");

                XLauncher.CreatePathIfNeed(fullResourcePath);

                var fullInfo = fullInfoState.result;
                XUpdateRequest fullRequest = new XUpdateRequest();
                fullRequest.type = XUpdatePackageType.Full;
                fullRequest.downloadSize = fullInfo.PackSize;
                // The archive is named by the info file's From version, not by the packaged
                // version used in the info URL.
                fullRequest.downloadUrl = string.Format("{0}{1}_{2}.zip", UpdateUrl, XLauncher.GetRuntimePlatform(),
                    fullInfoState.result.From);
                fullRequest.labelText = XExtRemoteSetting.Inst.ExpireText;
                fullRequest.updateInfo = fullInfoState.result;
                fullRequest.savePath = "full.pack";
                fullRequest.extractPath = "resources";
                mUpdateList.Add(fullRequest);
            }
        }

        XLauncher.CreatePathIfNeed(XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update");

        XUpdateResInfo localInfo = null;
        string localInfoStr = LoadFromDocumentToString("update/local.info");
        if (localInfoStr != null)
        {
            localInfo = new XUpdateResInfo(localInfoStr);
        }

        // check update version exists
        string updateInfoUrl = null;
        int resVersion = 0;
        // With local update info, a server version past its To fetches the patch onward from To. A
        // matching To fetches the same From-To info again so its UUID can confirm the patch is
        // already applied; local 100 to 103 with server 105 fetches the 103_105 info.
        if (localInfo != null)
        {
            if (localInfo.To != ServerNewerVersion)
            {
                updateInfoUrl = string.Format("{0}{1}_{2}_{3}.info", UpdateUrl, XLauncher.GetRuntimePlatform(), 
                    localInfo.To, ServerNewerVersion);
                mErrMark = string.Format("{1}_{2}_{3}", UpdateUrl, XLauncher.GetRuntimePlatform(),
                    localInfo.To, ServerNewerVersion);
            }
            else
            {
                updateInfoUrl = string.Format("{0}{1}_{2}_{3}.info", UpdateUrl, XLauncher.GetRuntimePlatform(),
                    localInfo.From, localInfo.To);
                mErrMark = string.Format("{1}_{2}_{3}", UpdateUrl, XLauncher.GetRuntimePlatform(),
                    localInfo.From, localInfo.To);
            }
            resVersion = Convert.ToInt32(localInfo.To);
        }
        else
        {
            // Without local update info, equal versions mean there is nothing to patch; otherwise
            // the patch starts at the installed version, so 100 and 105 fetch
            // Android_100_105.info.
            if (CurrentVersion == ServerNewerVersion)
            {
                yield return new WaitForSeconds(0.2f);
                XExtReportManager.OnCheckVersionSucceed(CurrentVersion, ServerNewerVersion, "skip");
                CheckUpdateFinish();
                yield break;
            }

            updateInfoUrl = string.Format("{0}{1}_{2}_{3}.info", UpdateUrl, XLauncher.GetRuntimePlatform(),
                CurrentVersion, ServerNewerVersion);
            mErrMark = string.Format("{1}_{2}_{3}", UpdateUrl, XLauncher.GetRuntimePlatform(),
                CurrentVersion, ServerNewerVersion);
            resVersion = CurrentVersion;
        }

        // At or below the remote expiry version no difference patch is queued: either an APK
        // replaces the app, or the panel points the user to the full package URL.
        if (resVersion <= XExtRemoteSetting.Inst.ExpireVer)
        {
            switch (XExtRemoteSetting.Inst.FullPackApplyType)
            {
                case "apk_install":
                    var apkRequest = new XUpdateRequest();
                    apkRequest.type = XUpdatePackageType.Apk;
                    apkRequest.downloadUrl = XExtRemoteSetting.Inst.FullPackageUrl;
                    apkRequest.labelText = XExtRemoteSetting.Inst.ExpireText;
                    apkRequest.downloadSize = XExtRemoteSetting.Inst.FullPackageSize;
                    apkRequest.savePath = "full.apk";
                    // A synthetic info string gives the APK request its sizes for the space check
                    // and the progress bar, with From and To both set to the server version.
                    apkRequest.updateInfo = new XUpdateResInfo(
                        string.Format("v:1,amount:1,size:{0},packsize:{0},mark:-,from:{1},to:{1}",
                        XExtRemoteSetting.Inst.FullPackageSize, ServerNewerVersion));

                    // Clearing drops any full-resource request queued above, so the APK is the
                    // only download.
                    mUpdateList.Clear();
                    mUpdateList.Add(apkRequest);
                    this.CheckUpdateFinish();
                    yield break;
                default:
                    XLauncher.Inst.ExtUpdatePanel.Open("expire", XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_3"),
                        XExtRemoteSetting.Inst.FullPackageUrl);
                    yield break;
            }
        }

        // An empty update URL cannot form any info or archive URL, so the version is reported as
        // expired.
        if (string.IsNullOrEmpty(UpdateUrl))
        {
            XExtReportManager.OnCheckVersionFailed(CurrentVersion, ServerNewerVersion, "expire");
            XLauncher.Inst.ExtUpdatePanel.Open("expire", XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6"), string.Empty);
            yield break;
        }

        var updateInfoState = StartLoadUpdateResInfo(updateInfoUrl);

        while (!updateInfoState.isDone)
        {
            yield return null;
        }

        if (updateInfoState.result == null)
        {
            yield break;
        }

        var updateInfo = updateInfoState.result;
        // A UUID equal to the stored local info means this patch was already extracted.
        if (localInfo != null && localInfo.UUID == updateInfo.UUID)
        {
            XExtReportManager.OnCheckVersionSucceed(CurrentVersion, ServerNewerVersion, "skip");
            CheckUpdateFinish();
            yield break;
        }

        {
            XUpdateRequest updateRequest = new XUpdateRequest();
            updateRequest.type = XUpdatePackageType.Difference;
            updateRequest.downloadSize = updateInfo.PackSize;
            updateRequest.downloadUrl = string.Format("{0}{1}_{2}_{3}.zip", UpdateUrl, XLauncher.GetRuntimePlatform(),
                updateInfo.From, updateInfo.To);
            updateRequest.labelText = XExtRemoteSetting.Inst.ExpireText;
            updateRequest.updateInfo = updateInfo;
            updateRequest.savePath = "update.pack";
            updateRequest.extractPath = "update";
            mUpdateList.Add(updateRequest);
            CheckUpdateFinish();
            yield break;
        }
    }

    /// <summary>
    /// Returns at once; the caller polls isDone, and result stays null on any failure.
    /// </summary>
    private XUpdateResInfoState StartLoadUpdateResInfo(string updateInfoUrl)
    {
        XUpdateResInfoState state = new XUpdateResInfoState();
        state.isDone = false;
        state.result = null;
        XExtCoroutineHelper.StartCoroutine(CoLoadUpdateResInfo(state, updateInfoUrl));
        return state;
    }

    private IEnumerator CoLoadUpdateResInfo(XUpdateResInfoState load, string updateInfoUrl)
    {
        XUpdateResInfo updateInfo = null;
        using (WWW wwwUpdateInfo = new WWW(updateInfoUrl))
        {
            yield return wwwUpdateInfo;
            if (!string.IsNullOrEmpty(wwwUpdateInfo.error))
            {
                string tipText = string.Empty;
                // The error text picks the message: a 404, a host-resolution error, or any other
                // failure.
                if (wwwUpdateInfo.error.Contains("404"))
                {
                    tipText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_10");
                }
                else if (wwwUpdateInfo.error.Contains("hostname") || wwwUpdateInfo.error.Contains("resolve"))
                {
                    tipText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_11");
                }
                else
                {
                    tipText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_5");
                }

                XLauncher.Inst.ExtUpdatePanel.Open("failed", tipText, string.Empty);
                XExtReportManager.OnCheckVersionFailed(CurrentVersion, ServerNewerVersion, wwwUpdateInfo.error);

                Debug.LogError(string.Format("failed to request {0}, {1}", updateInfoUrl, wwwUpdateInfo.error));
                load.isDone = true;
                yield break;
            }

            string parseError = null;
            try
            {
                // The constructor throws on missing keys or bad numbers, which leads to the
                // invalid-data panel.
                updateInfo = new XUpdateResInfo(wwwUpdateInfo.text);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.Message);
                parseError = "invalid update data";
            }

            if (parseError != null)
            {
                XLauncher.Inst.ExtUpdatePanel.Open("failed", XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_12"), string.Empty);
                Debug.LogError(parseError);
                load.isDone = true;
                yield break;
            }

            load.result = updateInfo;
            load.isDone = true;
        }
    }

    /// <summary>
    /// The need is padded by 4096 bytes and compared with the free space a Java helper reports for
    /// the update folder, so this needs the Android player. Needing 10 MB with 8 MB free opens the
    /// failed panel with both sizes.
    /// </summary>
    private bool CheckAvailableSpace(long bytes)
    {
        bytes += (1024 * 4); // make 4KB space left, this make sure that the left bytes is not 0 (embedded) 
        // limit lower bound
        long availableBytes = 0;

        AndroidJavaClass cls = new AndroidJavaClass("com.vortex.lost.helper.LostHelper");
        availableBytes = cls.CallStatic<long>("CheckAvailableSpace", XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + "update");

        Debug.Log(string.Format("need {0} bytes, available {1} bytes", bytes, availableBytes));

        if (availableBytes < bytes)
        {
            XLauncher.Inst.ExtUpdatePanel.Open("failed",
                XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_10", XResUpdate.GetHumanReadSizeStr(bytes), XResUpdate.GetHumanReadSizeStr(availableBytes)),
                string.Empty);
            return false;
        }

        return true;
    }

    private IEnumerator CoDownloadFullUpdate(ResUpdateDelegate downloadCallback)
    {
        yield break;
    }

    /// <summary>
    /// Hands the path to a static Java helper method, so this works only on Android.
    /// </summary>
    public static void InstallApk(string apkPath)
    {
        AndroidJavaClass cls = new AndroidJavaClass("com.vortex.lost.helper.LostHelper");
        cls.CallStatic("InsallApk", apkPath);
    }

    private IEnumerator CoDownloadDifferenceUpdate(ResUpdateDelegate downloadCallback)
    {
        yield break;
    }

    /// <summary>
    /// Returns 32 lowercase hex characters, two for each byte of the MD5 hash of the UTF-8 text.
    /// </summary>
    private static string GetMD5(string text)
    {
        var builder = new StringBuilder();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
        for (int c = 0; c < hash.Length; ++c)
        {
            builder.Append(hash[c].ToString("x2"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Deletes the auth document at the start of each download.
    /// </summary>
    private static void GeneratorUpdatesAuthFile()
    {
        DelDocument(".update.auth");
    }

    private static bool CheckUpdatesAuthFile()
    {
        return true;
    }

    private delegate void RecursionDirDelegate(FileInfo fileinfo);

    /// <summary>
    /// Depth first: every subfolder is walked before the callback sees the current folder's own
    /// files.
    /// </summary>
    private static void RecursionDir(RecursionDirDelegate cb, DirectoryInfo theFolder, string parentPath = "/")
    {
        var folders = theFolder.GetDirectories();
        foreach (DirectoryInfo nextFolder in folders)
        {
            RecursionDir(cb, nextFolder, parentPath + nextFolder.Name + "/");
        }

        var files = theFolder.GetFiles();
        foreach (FileInfo fileinfo in files)
        {
            cb(fileinfo);
        }
    }

    /// <summary>
    /// The callback fires when DoUpdate finishes, with true if downloads are queued; DownloadUpdate
    /// depends on the list DoUpdate built.
    /// </summary>
    public void TryUpdate(ResUpdateDelegate updateFinishCallback)
    {
        XExtReportManager.OnCheckVersion(Inst.CurrentVersion);
        mUpdateFinishCallback = updateFinishCallback;
        XExtCoroutineHelper.StartCoroutine(DoUpdate());
    }

    /// <summary>
    /// The callback receives false with a localized error after a failed download, and true after
    /// every request is extracted and its files removed.
    /// </summary>
    public void DownloadUpdate(ResUpdateDelegate callback)
    {
        GeneratorUpdatesAuthFile();
        XExtReportManager.OnCheckVersionDownloadStart();
        XExtCoroutineHelper.StartCoroutine(CoDownloadUpdate(callback));
    }

    public delegate void OnDownloadSingleFileEventHandler(string filePath, int progress, int progressAll);

    private IEnumerator CoDownloadUpdate(ResUpdateDelegate callback)
    {
        long totalSize = 0;
        long needSize = 0;
        long existsFileSize = 0;
        GetUpdateNeedSize(ref needSize, ref existsFileSize);
        GetUpdateTotleSize(ref totalSize);
        string totalSizeStr = GetHumanReadSizeStr(totalSize);
        // Off Wi-Fi, the panel asks for consent and shows the total archive size. The download
        // then waits, checking once a second, until the OK button sets mUpdateMark.
        if (!XExtReportManager.WiFiConnected())
        {
            XLauncher.Inst.ExtUpdatePanel.Open("update", totalSizeStr, string.Empty);
            
            while (!mUpdateMark)
            {
                yield return new WaitForSeconds(1);
            }
        }

        // Each request gets a slice of the bar in proportion to its download size, so two requests
        // of 30 and 70 bytes with a total of 100 get 0 to 0.3 and 0.3 to 1.
        float[] progressStart = new float[mUpdateList.Count];
        float[] progressEnd = new float[mUpdateList.Count];

        // make pigress range
        long lastDownloadBytes = 0;
        long curMaxDownloadBytes = 0;
        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            var updateRequest = mUpdateList[i];
            curMaxDownloadBytes += updateRequest.downloadSize;
            progressStart[i] = (float)(lastDownloadBytes / (double)totalSize);
            progressEnd[i] = (float)(curMaxDownloadBytes / (double)totalSize);
            lastDownloadBytes = curMaxDownloadBytes;
        }

        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            var updateRequest = mUpdateList[i];

            string loadingText = string.Empty;
            string downloadError = string.Empty;
            switch (updateRequest.type)
            {
                case XUpdatePackageType.Apk:
                    loadingText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_8");
                    downloadError = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6");
                    break;
                case XUpdatePackageType.Full:
                    loadingText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_1");
                    downloadError = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6");
                    break;
                case XUpdatePackageType.Difference:
                    loadingText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_1");
                    downloadError = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6");
                    break;
            }

            XBreakpointDownload breakpointDownload = new XBreakpointDownload();
            float downloadProcess = 0;
            string savePath = XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + updateRequest.savePath;
            breakpointDownload.Download(updateRequest.downloadUrl, savePath);
            // Progress inside a file maps into its slice: halfway through the second request above
            // gives 0.3 + 0.7 × 0.5 = 0.65. The second loop waits for completion once the byte
            // counts already match.
            while (breakpointDownload.mDownloadedBytes < breakpointDownload.mTotalBytes && !breakpointDownload.IsDone)
            {
                downloadProcess = (breakpointDownload.mTotalBytes > 0)
                    ? (float)(breakpointDownload.mDownloadedBytes / (double)breakpointDownload.mTotalBytes)
                    : 0;
                downloadProcess = progressStart[i] + (progressEnd[i] - progressStart[i]) * downloadProcess;
                SetProgress(downloadProcess, string.Format(loadingText, GetHumanReadSizeStr((long)(totalSize * downloadProcess)),
                    totalSizeStr, (int)(downloadProcess * 100)));
                yield return null;
            }

            while (!breakpointDownload.IsDone)
            {
                yield return null;
            }

            // A download error stops the whole update, and requests already downloaded stay on
            // disk.
            if (!string.IsNullOrEmpty(breakpointDownload.error))
            {
                SetProgress(0, XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6"));
                callback(false, downloadError);
                yield break;
            }

            yield return new WaitForSeconds(0.2f);
        }

        Debug.Log("download step finished");

        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            var updateRequest = mUpdateList[i];
            string savePath = XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + updateRequest.savePath;
            switch (updateRequest.type)
            {
                // An APK install ends the coroutine with the panel in installApk mode, so its OK
                // button can start the install again; the callback and the file cleanup below do
                // not run.
                case XUpdatePackageType.Apk:
                    InstallApk(savePath);
                    yield return new WaitForSeconds(1);
                    XLauncher.Inst.ExtUpdatePanel.Open("installApk", savePath, string.Empty);
                    yield break;
                case XUpdatePackageType.Full:
                case XUpdatePackageType.Difference:
                    Debug.Log("extract: " + updateRequest.savePath);
                    // local.info is removed and the processing marker written before extraction,
                    // so TryCleanupUpdateFiles can detect an interrupted run.
                    DelDocument(updateRequest.extractPath + "/local.info");
                    SaveToDocument(updateRequest.extractPath + "_processing.info", updateRequest.updateInfo.RawContent);

                    XAsyncZip zip = new XAsyncZip();
                    // Extraction progress uses the same slice of the bar as this request's
                    // download.
                    zip.asyncExtractZipProgress_ += ((long extractZipFileCount, long zipFileCount) =>
                    {
                        float progress = extractZipFileCount / (float)zipFileCount;
                        progress = progressStart[i] + (progressEnd[i] - progressStart[i]) * progress;
                        SetProgress(progress, string.Format(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_3"), progress * 100));
                    });
                    using (System.IO.Stream inputStream = System.IO.File.Open(
                        savePath,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read))
                    {
                        yield return zip.AsyncExtractZip(inputStream, XLauncher.Inst.mLostPath.mDocumentPath_NoPrefix + updateRequest.extractPath,
                            XAsyncZip.Overwrite.Always, null, null, null, false, false);
                        inputStream.Close();
                    }

                    // On an extraction error the archive is deleted and the coroutine ends,
                    // leaving the processing marker for the next cleanup.
                    if (zip.errorStop)
                    {
                        SetProgress(0.001f, XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_13"));
                        DelDocument(updateRequest.savePath);
                        yield break;
                    }

                    // Moving the marker to local.info marks the folder complete and records the
                    // info whose UUID DoUpdate compares next time.
                    MoveDocument(updateRequest.extractPath + "_processing.info", updateRequest.extractPath + "/local.info");
                    XExtReportManager.OnCheckVersionSucceed(CurrentVersion, ServerNewerVersion, "unpack_ok");
                    break;
            }
        }

        // Archives and their .dl partial files are deleted only after every request has been
        // extracted.
        for (int i = 0; i != mUpdateList.Count; ++i)
        {
            var updateRequest = mUpdateList[i];
            Debug.Log("clear: " + updateRequest.savePath);
            DelDocument(updateRequest.savePath);
            DelDocument(updateRequest.savePath + ".dl");
        }

        callback(true, string.Empty);
    }
    #endregion // file-related

    #region version
    public void LoadUpdateVersion()
    {
        RefreshVersion();

        // An empty or unknown package type throws out of Setup, although an empty one first sets
        // Full.
        string type = XExtFile.ReadFileToString("package_type.txt", XExtLostPath.ResourceType.Resources, XExtLostPath.SearchLevel.Resources);
        if (string.IsNullOrEmpty(type))
        {
            mCurPackageType = XPackageType.Full;
            throw new System.Exception("empty bundle type");
        }
        switch (type)
        {
            case "small":
                mCurPackageType = XPackageType.Small;
                break;
            case "full":
                mCurPackageType = XPackageType.Full;
                break;
            default:
                throw new System.Exception("unknown bundle type");
        }
    }

    private void RefreshVersion()
    {
        // Each read has its own try block, so one missing or malformed file sets only that version
        // to 0.
        try
        {
            BundleVersion = XExtFile.ReadFileToString(BUNDLE_DATA_FILE, XExtLostPath.ResourceType.Resources, XExtLostPath.SearchLevel.Auto);
            CurrentVersion = Convert.ToInt32(BundleVersion.Split('.')[2]);
        }
        catch
        {
            CurrentVersion = 0;
            Debug.LogError("XResUpdate: failed to read bundle version");
        }

        #region resources-version
        try
        {
            mResourcesVersion = Convert.ToInt32(XExtFile.ReadFileToString(BUNDLE_DATA_FILE, XExtLostPath.ResourceType.Resources,
                                            XExtLostPath.SearchLevel.Resources).Split('.')[2]);
        }
        catch
        {
            mResourcesVersion = 0;
            Debug.Log("XResUpdate: failed to read mResourcesVersion");
        }

        try
        {
            mDocumentResourcesVersion = Convert.ToInt32(XExtFile.ReadFileToString(BUNDLE_DATA_FILE, XExtLostPath.ResourceType.Resources,
                                            XExtLostPath.SearchLevel.DocumentResources).Split('.')[2]);
        }
        catch
        {
            mDocumentResourcesVersion = 0;
            Debug.Log("XResUpdate: failed to read mDocumentResourcesVersion");
        }

        try
        {
            mDocumentUpdateVersion = Convert.ToInt32(XExtFile.ReadFileToString(BUNDLE_DATA_FILE, XExtLostPath.ResourceType.Resources,
                                            XExtLostPath.SearchLevel.DocumentUpdate).Split('.')[2]);
        }
        catch
        {
            mDocumentUpdateVersion = 0;
            Debug.Log("XResUpdate: failed to read mDocumentUpdateVersion");
        }
        try
        {
            // int.Parse throws on the null returned for a missing file, which also ends at 0.
            mLastResourcesVersion = int.Parse(LoadFromDocumentToString(REAL_VERSION_FILE));
        }
        catch
        {
            mLastResourcesVersion = 0;
            Debug.Log("XResUpdate: failed to read mLastResourcesVersion");
        }
        #endregion // resources-version
    }
    #endregion // version

    #region listener
    /// <summary>
    /// Reports extraction progress as files extracted over the total, so 25 of 200 gives 12.5, with
    /// -1 passed as the progress value.
    /// </summary>
    public void ExtractZipProgressHandler(long extractZipFileCount, long zipFileCount)
    {
        SetProgress(-1, string.Format(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_3"), 
            ((float)(extractZipFileCount / (double)zipFileCount)) * 100));
    }
    #endregion // listener
}
