/*
 * Holds one report event (time, action type, message) and turns it into two wire forms.
 * GetCommonData builds a JSON object for the general report endpoint. GetBIData builds an escaped
 * query string for the BI endpoint. Server and player ids are static, set through SetServerID and
 * SetPid and shared by every instance, so they must be set before the events that need them are
 * built. Both serializers read device fields and remote settings at call time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using ICSharpCode.SharpZipLib.GZip;

public class XExtReportData
{
    public string mTime = string.Empty;
    public string mActionType = string.Empty;
    public string mMsg = string.Empty;

    public XExtReportData(string time, string action, string msg)
    {
        mTime = time;
        mActionType = action;
        mMsg = msg;
    }

    #region for common data
    /// <summary>
    /// This value is stamped onto every event built after it is set. It defaults to "0" rather than
    /// empty, so GetBIData still sends server "server0" before SetServerID is called.
    /// </summary>
    static public string mServerID = "0";

    static public string mPid = "0";

    static public void SetServerID(string serverId)
    {
        mServerID = serverId;
    }

    static public void SetPid(string pid)
    {
        mPid = pid;
    }

    /// <summary>
    /// Fields are collected into a dictionary and serialized with LitJson. msg is left out when
    /// empty, so consumers must treat it as optional.
    /// </summary>
    public string GetCommonData()
    {
        var dict = new Dictionary<string, object>();

        //key, value
        dict.Add("pid", mPid);
        dict.Add("sid", mServerID);
        dict.Add("os", XExtDeviceInfo.mOSType);
        dict.Add("device_id", XExtDeviceInfo.mDeviceID);
        dict.Add("device_model", XExtDeviceInfo.mDeviceModel);
        dict.Add("wifi", XExtReportManager.WiFiConnected() ? 1 : 0);
        // Packs both channel codes into one number: main 3 and sub 42 give 3*1000000+42 = 3000042.
        // A sub code of 1000000 or more would spill into the main part.
        dict.Add("channel", XExtRemoteSetting.GetMainQdCode() * 1000000 + XExtRemoteSetting.GetSubQdCode());
        dict.Add("dt", mTime);
        dict.Add("at", mActionType);

        if (!string.IsNullOrEmpty(mMsg))
        {
            dict.Add("msg", mMsg);
        }

        return LitJson.JsonMapper.ToJson(dict);
    }

    #endregion

    #region for BI message
    /// <summary>
    /// Builds "key=value&amp;key=value" for the BI endpoint, each value escaped here.
    /// </summary>
    public string GetBIData()
    {
        var dict = new Dictionary<string, string>();

        string appid = "YOUR_BI_APP_ID_WINDOWS";
        string channel = string.Empty;
        string osversion = string.Empty;
        string imei = string.Empty;
        string idfa = string.Empty;
        string adid = string.Empty;

        appid = "YOUR_BI_APP_ID_ANDROID";
        var jc = new AndroidJavaClass("com.vortex.lost.helper.LostHelper");
        osversion = "Android_" + jc.CallStatic<string>("GetOSVersion");
        imei ="Android"+ jc.CallStatic<string>("GetIMEI");
        jc.Dispose();
        // The advertising id and channel are fetched only for platform names starting with
        // "japan". Elsewhere they stay empty, so idfa is never added and channel is dropped by the
        // empty-value filter below.
        if (XExtRemoteSetting.Inst.PlatformName.StartsWith("japan"))
        {
            var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var unityPlayer = player.GetStatic<AndroidJavaObject>("currentActivity");
            idfa = unityPlayer.Call<string>("GetAdvertiseId");
            channel = unityPlayer.Call<string>("GetAppMetaData", "ELMERO_CHANNEL");
            unityPlayer.Dispose();
            player.Dispose();
        }
        adid = com.adjust.sdk.Adjust.getAdid();


        dict.Add("appid", appid);
        dict.Add("adjustid", adid);
        dict.Add("ip", UnityEngine.Network.player.ipAddress);
        dict.Add("os", XExtDeviceInfo.mDeviceOS);
        dict.Add("osversion", osversion);
        dict.Add("phonetype", XExtDeviceInfo.mDeviceModel);
        dict.Add("imei", imei);
        dict.Add("channel", channel);
        dict.Add("ts", mTime);
        dict.Add("action", mActionType);
        dict.Add("v1", mMsg);

        if (!string.IsNullOrEmpty(idfa))
        {
            dict.Add("idfa", idfa);
            dict.Add("device_id", idfa);
        }else
            dict.Add("device_id", XExtDeviceInfo.mDeviceID);

        if(!string.IsNullOrEmpty(mPid))
        {
            dict.Add("role_id", mPid);
        }

        if (!string.IsNullOrEmpty(mServerID))
        {
            dict.Add("server", "server" + mServerID);
        }

        // Keys stay raw, values are escaped with Uri.EscapeDataString, and empty values are
        // skipped. Only the first kept pair has no leading "&", e.g. appid=A&os=B%20C.
        string bod = string.Empty;
        bool IsStart = true;
        IDictionaryEnumerator idict = dict.GetEnumerator();
        while(idict.MoveNext())
        {
            string k = (string)idict.Key;
            string val = (string)idict.Value;
            if (!string.IsNullOrEmpty(val))
            {
                if (IsStart)
                {
                    bod += string.Format("{0}={1}", k, Uri.EscapeDataString(val));
                    IsStart = false;
                }
                else
                {
                    bod += string.Format("&{0}={1}", k, Uri.EscapeDataString(val));
                }

            }
        }
        return bod;
    }
    #endregion
}
