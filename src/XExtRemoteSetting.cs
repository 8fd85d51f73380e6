/*
 * Holds launch-time remote settings in a singleton created on first access. Load reads a platform
 * table to pick the gate URL and the MainQdCode and SubQdCode values, kept in static fields.
 * RequestRemote then sends a JSON body of service and query to that gate URL through a coroutine
 * and reports success or failure to a callback. Init parses the server's JSON reply into update,
 * full-package, report and BI properties, falling back to defaults for the optional sections. It
 * returns the reply re-serialized with the platform name and gate URL added.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LitJson;
using UnityEngine;
using Analyze90;

public class XExtRemoteSetting
{
    /// <summary>
    /// When succeed is false, result carries the transport error or the ERR-prefixed body text
    /// rather than data.
    /// </summary>
    public delegate void RequestRemoteResultDelegate(bool succeed, string result);
    public string PlatformName = null;

    private const float REQUEST_TIMEOUT = 8;
    /// <summary>
    /// Static so the static RequestRemote can read it. The GateUrl property reads and writes this
    /// same value, so setting it changes the URL for every later request.
    /// </summary>
    private static string mGateUrl = string.Empty;
    public string GateUrl
    {
        get { return mGateUrl; }
        set
        {
            mGateUrl = value;
        }
    }
    /// <summary>
    /// These properties have private setters and keep their defaults until Init, or Load for
    /// ReportDataEnabled, assigns them.
    /// </summary>
    public bool UpdateEnabled { get; private set; }
    public int UpdateVersion { get; private set; }
    public string FullPackageUrl { get; private set; }
    public long FullPackageSize { get; private set; }
    public string FullPackApplyType { get; private set; }
    public string UpdateUrl { get; private set; }
    public int ExpireVer { get; private set; }
    public string ExpireText { get; private set; }

    public bool ReportDataEnabled { get; private set; }
    public string ReportDefaultUrl { get; private set; }
    public string ReportBoardContent { get; private set; }
    public string BIUrl { get; private set; }

    private static int mMainQdCode;
    private static int mSubQdCode;

    private static XExtRemoteSetting mInstance;
    public static XExtRemoteSetting Inst
    {
        get
        {
            // The instance is created lazily on the first Inst access and reused afterwards.
            if (mInstance == null)
            {
                mInstance = new XExtRemoteSetting();
            }
            return mInstance;
        }
    }

    /// <summary>
    /// Row 2 names the selected platform, and rows 3 through GetHeight are searched for a row whose
    /// Platform cell matches it. Row 3 doubles as the default. For example, with row 2 naming B and
    /// rows 3 to 5 listing A, B, C, row 4 supplies GateUrl and both codes; if no row matches, row 3
    /// does.
    /// </summary>
    public void Load()
    {
        ReportDataEnabled = true;
        XExtTabFile tabFile = new XExtTabFile();
        tabFile.Load("setting/logininfo/platform.bytes");
        PlatformName = tabFile.GetString(2, "Platform");
        bool isFind = false;
        for (int i = 3; i <= tabFile.GetHeight(); i++)
        {
            // An empty platform name stops the search before any row is compared, leaving isFind
            // false so row 3 is used.
            if (string.IsNullOrEmpty(PlatformName))
                break;

            if (PlatformName.Equals(tabFile.GetString(i, "Platform")))
            {
                isFind = true;
                mGateUrl = tabFile.GetString(i, "GateUrl");
                mMainQdCode = tabFile.GetInteger(i, "MainQdCode");
                mSubQdCode = tabFile.GetInteger(i, "SubQdCode");
                break;
            }
        }

        if (!isFind)
        {
            mGateUrl = tabFile.GetString(3, "GateUrl");
            mMainQdCode = tabFile.GetInteger(3, "MainQdCode");
            mSubQdCode = tabFile.GetInteger(3, "SubQdCode");
        }

        // This only logs; Load carries on and keeps the empty gate URL for later requests.
        if (mGateUrl.Length <= 0)
        {
            Debug.LogError("mRequestUrl.Length <= 0");
        }
    }

    /// <summary>
    /// Each args entry becomes a string member of query, so the body has the form {"service":
    /// service, "query": {key: value}}. It reads mGateUrl, so Load or the GateUrl setter must run
    /// first.
    /// </summary>
    public static void RequestRemote(string service, Dictionary<string, string> args, RequestRemoteResultDelegate callback)
    {
        var content = new JsonData();
        var query = new JsonData();
        content["service"] = service;
        content["query"] = query;
        foreach (var pair in args)
        {
            query[pair.Key] = pair.Value;
        }
        XExtCoroutineHelper.StartCoroutine(CoRequestRomote(mGateUrl, content.ToJson(), callback));
    }

    /// <summary>
    /// Polls msg.isDone once per frame. A transport error is checked before the body, and a body
    /// starting with ERR (ordinal match) counts as a logic failure. Each outcome calls the callback
    /// once and ends the coroutine.
    /// </summary>
    private static IEnumerator CoRequestRomote(string url, string content, RequestRemoteResultDelegate callback)
    {
        Debug.Log("url_request:" + url);
        var msg = new XPackMessage(url, content);
        while (!msg.isDone)
        {
            yield return null;
        }
        if (!string.IsNullOrEmpty(msg.error))
        {
            Debug.Log("request error: " + msg.error);
            callback(false, msg.error);
            yield break;
        }
        if (msg.text.StartsWith("ERR", StringComparison.Ordinal))
        {
            Debug.Log("logic error: " + msg.text);
            callback(false, msg.text);
            yield break;
        }
        Debug.Log("succeed: " + msg.text);
        callback(true, msg.text);
    }

    /// <summary>
    /// The four resourceUpdate reads before the first try are required, so a missing key or wrong
    /// type there throws out of Init. The three try blocks make the full package, report and log
    /// URL sections optional. Each block resets only its own properties when anything inside it
    /// fails.
    /// </summary>
    public string Init(string json)
    {
        var jsonData = JsonMapper.ToObject(json);
        UpdateEnabled = (bool)(jsonData["resourceUpdate"]["enable"]);
        UpdateVersion = (int)(jsonData["resourceUpdate"]["version"]);
        ExpireVer = (int)(jsonData["resourceUpdate"]["expireVer"]);
        UpdateUrl = jsonData["resourceUpdate"]["updateUrl"].ToString();
        ExpireText = XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_7");
        try
        {
            FullPackageUrl = jsonData["resourceUpdate"]["fullPackageUrl"].ToString();
            FullPackageSize = (int)(jsonData["resourceUpdate"]["fullPackageSize"]);
            FullPackApplyType = (jsonData["resourceUpdate"]["fullPackageApplyType"]).ToString();
        }
        catch
        {
            FullPackageUrl = null;
            FullPackageSize = 0;
            FullPackApplyType = "open_url";
            Debug.Log("Failed to parse full package download url");
        }
        try
        {
            ReportDataEnabled = (bool)(jsonData["reportData"]["enable"]) ? true : true;
            // The board text is chosen by PlatformName, so Load must have set it. A platform with
            // no entry lands in the catch, which sets ReportDataEnabled to false.
            ReportBoardContent = jsonData["reportBoard"]["content"][PlatformName].ToString();
        }
        catch
        {
            ReportDataEnabled = false;
            ReportBoardContent = string.Empty;
            Debug.Log("Failed to parse report info");
        }
        try
        {
            ReportDefaultUrl = jsonData["logUrl"].ToString();
        }
        catch
        {
            ReportDefaultUrl = null;
            Debug.Log("Failed to parse log url info");
        }
        // biUrl is tested with Keys.Contains instead of try/catch, so when it is absent BIUrl
        // becomes null without a log line.
        BIUrl = jsonData.Keys.Contains("biUrl") ? jsonData["biUrl"].ToString() : null;
        // Writes Load's results into the parsed object so the returned JSON carries them alongside
        // the server data.
        jsonData["_platformName"] = PlatformName;
        jsonData["_gateUrl"] = GateUrl;
        return jsonData.ToJson();
    }

    public static int GetMainQdCode()
    {
        return mMainQdCode;
    }
    public static int GetSubQdCode()
    {
        return mSubQdCode;
    }
    /// <summary>
    /// Prefixes the user id with the main code: a main code of 12 and user abc give 12_abc.
    /// </summary>
    public static string GetLoginName(string userId)
    {
        return string.Format("{0}_{1}", GetMainQdCode(), userId);
    }
}
