/*
 * Collects client analytics events and delivers them to two endpoints. ReportData maps a game
 * action through mCommonAcType and mBIAcType. Common events become JSON from
 * XExtReportData.GetCommonData and are either sent at once or queued. BI events become a query
 * string sent by GET, and only on platforms whose name starts with "japan". The first ReportData
 * call starts a coroutine that drains the queue in batches of up to 15 as a JSON array, making up
 * to three attempts per batch. UnInit writes still-queued events to report_data.txt and InitQueue
 * reloads them. While isRunning is false, no common events are queued or sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LitJson;
using UnityEngine;
using ICSharpCode.SharpZipLib.GZip;

public class XExtReportManager
{
    private static XExtReportManager mInstance;

    public static XExtReportManager Inst
    {
        get
        {
            if (mInstance == null) mInstance = new XExtReportManager();
            return mInstance;
        }
    }

    static string url
    {
        get
        {
            return XExtRemoteSetting.Inst.ReportDefaultUrl;
        }
    }

    static string mBIUrl
    {
        get
        {
            // The client_init reply may point BI hits elsewhere; the fixed host is the default.
            return XExtRemoteSetting.Inst.BIUrl ?? "http://bi-transfer.example/index.php?";
        }
    }

    /// <summary>
    /// ReportToHttpSvr clears this when more than 1000 items are waiting, and SendDataToSvr clears
    /// it after three failed attempts. While it is false, ReportData neither queues nor sends
    /// common events and the send loop exits.
    /// </summary>
    public static bool isRunning = true;

    //上报
    static bool bNeedWiFi = true;           // 是否只在WIFI下发送
    static int nInterval = 5;               // 发包间隔时间
    static int nSendCount = 15;             // 一次最多发送的条数

    //队列
    private static Queue _reportQueue;
    /// <summary>
    /// Synchronized wrapper over _reportQueue; both are created in Setup. Setup must run before the
    /// first ReportData, because StartReport and the send loop use reportQueue without a null
    /// check.
    /// </summary>
    private static Queue reportQueue; //默认 数据队列
    private static HashSet<string> ignoredAts;
    /// <summary>
    /// ReportData silently drops items beyond this count and still returns true.
    /// </summary>
    public static int MaxQueueSize = 10240;
    private static bool _isQueueInit = false;

    #region files
    // 保存数据文件
    private static string LogFileName = XExtCompatibilityProxy.Inst.GetPersistentDataPath() + "/report_data.txt";
    #endregion

    public XExtReportManager()
    {
        
    }

    public void Setup()
    {
        _reportQueue = new Queue();
        reportQueue = Queue.Synchronized(_reportQueue);
    }

    /// <summary>
    /// Both calls empty the same storage. Unsent events are discarded, not persisted.
    /// </summary>
    public void Clear()
    {
        reportQueue.Clear();
        _reportQueue.Clear();
    }

    static Dictionary<string, object> mArgDic = new Dictionary<string, object>();

    static bool DC_CONFED = false;

    static bool enabled = true;

    /// <summary>
    /// Until DC_CONFED becomes true, every action passes. After that, enabled must be true and the
    /// action must not be in ignoredAts.
    /// </summary>
    static bool ReportEnabled(string at)
    {
        if (!DC_CONFED)
            return true;

        return enabled && !ignoredAts.Contains(at);
    }

    /// <summary>
    /// Reloads events saved by UnInit, skipping blank lines, then deletes the file so the same
    /// events are not loaded twice.
    /// </summary>
    static void InitQueue()
    {
        if (!File.Exists(LogFileName))
            return;
        string[] arrData = File.ReadAllLines(LogFileName, Encoding.UTF8);
        
        for (int i = 0; i < arrData.Length; ++i)
        {
            if(arrData[i] != string.Empty)
                reportQueue.Enqueue(arrData[i]);
        }
        File.Delete(LogFileName);
    }

    /// <summary>
    /// Drains the queue into report_data.txt, one queued JSON string per line, overwriting any
    /// existing file. This is the form InitQueue reads back.
    /// </summary>
    public static void UnInit()
    {
        if (reportQueue != null && reportQueue.Count > 0)
        {
            string[] arrData = new string[reportQueue.Count];

            for (int i = 0; i < arrData.Length; ++i)
            {
                arrData[i] = (string)reportQueue.Dequeue();
            }

            File.WriteAllLines(LogFileName, arrData, Encoding.UTF8);
        }
    }

    
    /// <summary>
    /// report data
    /// </summary>
    public static bool ReportData(string action, bool bImmediately = false)
    {
        // The shared mArgDic is emptied so the overload below sees Count 0 and sends empty
        // content.
        mArgDic.Clear();
        return ReportData(action, mArgDic, bImmediately);
    }

    public static bool ReportData(string action, Dictionary<string, object> dict, bool bImmediately = false)
    {
        // The first call loads persisted events and starts the send loop, even when the url check
        // below then fails.
        if (!_isQueueInit)
        {
            _isQueueInit = true;
            StartReport();
        }
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError("missing post log, no url: " + action);
            return false;
        }
        // An action may be mapped for both paths, and each is sent on its own. Common content uses
        // = and |, BI content uses : and , so {ver:1, os:2} becomes "ver=1|os=2" or "ver:1,os:2".
        if (mCommonAcType.HasAction(action))
        {
            string content = dict.Count != 0 ? ConcatWith(dict, "=", "|") : string.Empty;
            ReportData(url, mCommonAcType.GetActionName(action), content, bImmediately);
        }
        if (mBIAcType.HasAction(action))
        {
            string content = dict.Count != 0 ? ConcatWith(dict, ":", ",") : string.Empty;
            ReportBIData(mBIAcType.GetActionName(action), content);
        }
        return true;
    }

    static bool ReportData(string url, string action, string msg, bool bImmediately = false)
    {
        if (!XExtRemoteSetting.Inst.ReportDataEnabled)
            return false;

        if (!ReportEnabled(action))
            return false;

        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError("missing post log, no url: " + action);
            return false;
        }

        XExtReportData data = new XExtReportData(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), action, msg);
        string strData = data.GetCommonData();

        if (strData == string.Empty)
            return false;

        // Immediate events are wrapped as a one-element JSON array to match the batch format.
        // Other events are queued only while running and below MaxQueueSize; otherwise they are
        // dropped while the method still returns true.
        if (bImmediately && isRunning)
        {
            XExtCoroutineHelper.StartCoroutine(ReportToHttpSvrImmediate(url, "[" + strData + "]"));
        }
        else if (isRunning && reportQueue != null && reportQueue.Count < MaxQueueSize)
        {
            reportQueue.Enqueue(strData);
        }
        return true;
    }

    public static void ReportBIData(string action, string msg)
    {
        if(!XExtRemoteSetting.Inst.PlatformName.StartsWith("japan"))
        {
            return;
        }
        // The message is wrapped in braces, so "a:1,b:2" is sent as v1 "{a:1,b:2}".
        XExtReportData data = new XExtReportData(DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss"), action, "{" + msg + "}");
        string strData = data.GetBIData();

        if (strData == string.Empty)
            return ;

        XExtCoroutineHelper.StartCoroutine(CoReportBIData(strData));
    }

    public static IEnumerator CoReportBIData(string strData)
    {
        // GetBIData has escaped each value; the address itself is escaped here.
        string strUrl = System.Uri.EscapeUriString(mBIUrl) + strData;

        Debug.Log(string.Format("发送BI埋点, {0}", strUrl));

        // A single GET polled each frame; failures are only logged, never retried or queued.
        WWW www = new WWW(strUrl);

        while (!www.isDone)
        {
            yield return null;
        }

        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.Log("发送BI埋点失败");
        }
        else
        {
            Debug.Log("发送BI埋点成功");
        }
    }

    /// <summary>
    /// Goes straight to the url overload with the raw action name "error", bypassing the
    /// action-type maps. The event is queued rather than sent at once, and account is always empty.
    /// </summary>
    public static bool ReportError(string info, string stackTrace)
    {
        string account = string.Empty;
        string datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        return ReportData(url,
            "error",
            string.Format("ctime={0},account={1},platform={2},device_id={3},device_model={4},device_name={5},version={6})\n{7}{8}",
            datetime,
            account,
            SystemInfo.operatingSystem,
            SystemInfo.deviceUniqueIdentifier,
            SystemInfo.deviceModel,
            SystemInfo.deviceName,
            XResUpdate.Inst.CurrentVersion,
            info,
            stackTrace));
    }

    /// <summary>
    /// Same path as ReportError, with the action name "crush".
    /// </summary>
    public static bool ReportCrash(string info, string stackTrace)
    {
        string account = string.Empty;
        string datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        

        return ReportData(url,
            "crush",
            string.Format("ctime={0},account={1},platform={2},device_id={3},device_model={4},device_name={5},version={6})\n{7}{8}",
            datetime,
            account,
            SystemInfo.operatingSystem,
            SystemInfo.deviceUniqueIdentifier,
            SystemInfo.deviceModel,
            SystemInfo.deviceName,
            XResUpdate.Inst.CurrentVersion,
            info,
            stackTrace));
    }
    
    #region coroutines

    /// <summary>
    /// Persisted events are loaded before the loop starts, so they go out ahead of new ones.
    /// </summary>
    public static Coroutine StartReport()
    {
        InitQueue();
        return XExtCoroutineHelper.StartCoroutine(ReportToHttpSvr());
    }

    static IEnumerator ReportToHttpSvr()
    {
        while (isRunning)
        {
            // More than 1000 waiting items stops the loop for good and clears isRunning, which
            // also halts queuing and immediate sends.
            if (reportQueue.Count > 1000)
            {
                isRunning = false;
                yield break;
            }
            // If local-network reachability is required but absent, or nothing is queued, the loop
            // sleeps nInterval (5) seconds. After a batch it yields one frame and checks again.
            if (WiFiConnected() && reportQueue.Count > 0)
            {
                //start send
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("[");
                // Takes at most nSendCount items, so 40 queued items go out as batches of 15, 15
                // and 10 on successive passes. Items dequeued here are not put back if the send
                // fails.
                int length = Math.Min(reportQueue.Count, nSendCount);
                for (int i = 0; i < length; ++i)
                {
                    var data = (string)reportQueue.Dequeue();
                    if (data == string.Empty)
                        continue;
                    if (i == 0)
                    {
                        strBuilder.Append(data);
                    }
                    else
                    {
                        strBuilder.Append("," + data);
                    }
                }
                strBuilder.Append("]");
                // A length above 2 means something besides "[]" was appended.
                if (strBuilder.Length > 2)
                {
                    // Waiting on the send coroutine keeps at most one batch in flight.
                    yield return XExtCoroutineHelper.StartCoroutine(SendDataToSvr(url, strBuilder.ToString()));
                }
                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(nInterval);
            }
        }
    }
    /// <summary>
    /// Gzips the UTF-8 bytes. The inner using closes GZipOutputStream before ToArray so the gzip
    /// trailer is written, and MemoryStream.ToArray still works on a closed stream.
    /// </summary>
    static byte[] CompressStr(string str)
    {
        byte[] srcBytes = Encoding.UTF8.GetBytes(str);
        byte[] gzipBytes;
        using (MemoryStream ms = new MemoryStream())
        {
            using (GZipOutputStream outStream = new GZipOutputStream(ms))
            {
                outStream.Write(srcBytes, 0, srcBytes.Length);
            }
            gzipBytes = ms.ToArray();
        }
        return gzipBytes;
    }
    static IEnumerator ReportToHttpSvrImmediate(string url, string data)
    {
        if (!string.IsNullOrEmpty(data))
        {
            yield return XExtCoroutineHelper.StartCoroutine(SendDataToSvr(url, data));
        }
        yield return null;
    }

    /// <summary>
    /// Makes up to three attempts, each a fresh XPackMessage polled every frame, and stops at the
    /// first attempt without an error. Errors are joined with "|" for the log.
    /// </summary>
    static IEnumerator SendDataToSvr(string url, string msg)
    {
        //data
        int maxTryCnt = 3;

        int errorCnt = 0;
        string errStr = string.Empty;
        for (int i = 0; i < maxTryCnt; ++i)
        {
            XPackMessage respond = new XPackMessage(url, msg);
            while (!respond.isDone)
            {
                yield return null;
            }

            if (!string.IsNullOrEmpty(respond.error))
            {
                Debug.Log(respond.error);
                errStr += (respond.error + "|");
                ++errorCnt;
            }
            else
            {
                //not error, no need try-send again
                break;
            }
        }

        // Three failures clear isRunning, which stops the send loop and all later common reports,
        // then wait nInterval seconds before finishing.
        if (errorCnt >= maxTryCnt)
        {
            isRunning = false;
            Debug.Log(string.Format("Too much report error. url may error ==> {0} err(s): {1}", url, errStr));
            yield return new WaitForSeconds(nInterval);
        }
    }

    #endregion

    /// <summary>
    /// Joins pairs as key+equalSymbol+value, with spliteSymbol between pairs and none at the start.
    /// Values go through AppendFormat, so a bool prints as True.
    /// </summary>
    private static string ConcatWith(Dictionary<string, object> dict, string equalSymbol, string spliteSymbol)
    {
        if (dict.Count > 0)
        {
            StringBuilder sb = new StringBuilder();
            bool useSpliteSymbol = false;
            foreach (KeyValuePair<string, object> keyValuePair in dict)
            {
                if (useSpliteSymbol)
                {
                    sb.AppendFormat("{0}{1}{2}{3}", spliteSymbol, keyValuePair.Key, equalSymbol, keyValuePair.Value);
                }
                else
                {
                    sb.AppendFormat("{0}{1}{2}", keyValuePair.Key, equalSymbol, keyValuePair.Value);
                    useSpliteSymbol = true;
                }
            }

            return sb.ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// With bNeedWiFi set, only ReachableViaLocalAreaNetwork counts, so carrier data reads as not
    /// connected. With it cleared, this always returns true.
    /// </summary>
    public static bool WiFiConnected()
    {
        bool bConnected = true;
        if (bNeedWiFi && Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
        {
            bConnected = false;
        }
        return bConnected;
    }

    /// <summary>
    /// Appends one event per line to the same file InitQueue reads.
    /// </summary>
    static bool RecodeEvent(string data)
    {
        File.AppendAllText(LogFileName, data + Environment.NewLine, Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// below is all action type
    /// </summary>

    private static XExtCommonActionType mCommonAcType = new XExtCommonActionType();
    private static XExtBIActionType mBIAcType = new XExtBIActionType();

    #region app process
    /// <summary>
    /// Each hook below passes bImmediately true, so while running its event is sent at once instead
    /// of waiting for the batch loop. first_time and duration come from XLauncher.
    /// </summary>
    public static void OnLauchGame()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();

        dict.Add("ver", XResUpdate.Inst.CurrentVersion);
        // Memory is sent as text with an m suffix, e.g. 4096 becomes "4096m".
        dict.Add("mem_size", string.Format("{0}m", SystemInfo.systemMemorySize));
        dict.Add("first_time", XLauncher.IsFirstOpenGame());
        dict.Add("duration", XLauncher.ReadStartGameDuration());

        ReportData(XExtActionType.Launch, dict, true);
    }

    public static void OnLoadResourceStart()
    {
        ReportData(XExtActionType.LoadResourceStart, true);
    }

    public static void OnLoadResourceFinish()
    {
        ReportData(XExtActionType.LoadResourceFinish, true);
    }

    public static void OnServerListBtn()
    {
        ReportData(XExtActionType.GetServerList, true);
    }

    public static void OnDownloadNoticeSucceed()
    {
        ReportData(XExtActionType.DownloadNoticeSuccess, true);
    }

    public static void OnDownloadNoticeFail()
    {
        ReportData(XExtActionType.DownloadNoticeFail, true);
    }

    public static void OnCloseLoginNotice()
    {
        ReportData(XExtActionType.CloseNotice, true);
    }

    public static void OnServerlistStart()
    {
        ReportData(XExtActionType.DownloadServerListStart, true);
    }

    public static void OnServerlistError()
    {
        ReportData(XExtActionType.DownloadServerError, true);
    }

    public static void OnServerlistFaild()
    {
        ReportData(XExtActionType.DownloadServerFailed, true);
    }

    public static void OnServerlistSuccess()
    {
        ReportData(XExtActionType.DownloadServerScuccess, true);
    }

    public static void OnSelectServer(int select_sid)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("select_sid", select_sid);

        ReportData(XExtActionType.SelectServer, dict, true);
    }

    public static void OnLoginStartGameBtn()
    {
        ReportData(XExtActionType.LoginGameStart, true);
    }

    public static void OnConnectServer(int select_sid, string account, int status)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("select_sid", select_sid);
        dict.Add("account", account);
        dict.Add("status", status);

        ReportData(XExtActionType.ConnectServerResult, dict, true);
    }

    public static void OnCheckVersion(int cur_version)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        
        ReportData(XExtActionType.CheckVersion, dict, true);
    }

    public static void OnUpdateShow(int cur_version, int ser_version)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);

        ReportData(XExtActionType.HotFixPanelShow, dict, true);
    }

    public static void OnCheckVersionFailed(int cur_version, int ser_version, string reason)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);
        dict.Add("reason", reason);

        ReportData(XExtActionType.CheckVersionFailed, dict, true);
    }

    public static void OnCheckVersionSucceed(int cur_version, int ser_version, string reason)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);
        dict.Add("reason", reason);

        ReportData(XExtActionType.CheckVersionSucceed, dict, true);
    }

    public static void OnCheckVersionDownloadStart()
    {
        ReportData(XExtActionType.HotFixStart, true);
    }

    public static void OnCheckVersionDownloadFailed(int cur_version, int ser_version, string reason)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);
        dict.Add("reason", reason);

        ReportData(XExtActionType.HotFixFailed, dict, true);
    }

    public static void OnCheckVersionDownloadSucceed(int cur_version, int ser_version)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);

        ReportData(XExtActionType.HotFixSuccess, dict, true);
    }

    public static void OnCheckVersionUpdateCanceled(int cur_version, int ser_version)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);
        ReportData(XExtActionType.HotFixCancel, dict, true);
    }

    public static void OnCheckVersionUpdateConfirmed(int cur_version, int ser_version)
    {
        var dict = new Dictionary<string, object>();
        dict.Add("version", cur_version);
        dict.Add("ser_version", ser_version);
        ReportData(XExtActionType.HotFixConfirmed, dict, true);
    }

    #endregion
}
