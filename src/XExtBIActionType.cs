/*
 * Defines the launcher's event keys as static strings, plus two IExtActionHandler lookup tables
 * that turn a key into an outgoing action name. XExtCommonActionType maps most of the keys.
 * XExtBIActionType maps only five. Both tables fill their dictionary in the constructor from the
 * XExtActionType values. HasAction reports whether a key is present. GetActionName reads the
 * dictionary directly, so it throws for a key the table lacks, and HasAction is the check to make
 * first.
 */
using System.Collections.Generic;

/// <summary>
/// Each value equals its field name. The tables below key on these values, so two fields with the
/// same string would make a table constructor throw on the duplicate Add.
/// </summary>
public class XExtActionType
{
    public XExtActionType()
    {
    }

    public static string Launch = "Launch";

    public static string CheckVersion = "CheckVersion";          
    public static string CheckVersionSucceed = "CheckVersionSucceed";     
    public static string CheckVersionFailed = "CheckVersionFailed";     

    public static string HotFixPanelShow = "HotFixPanelShow";
    public static string HotFixConfirmed = "HotFixConfirmed";
    public static string HotFixCancel = "HotFixCancel";
    public static string HotFixStart = "HotFixStart";
    public static string HotFixFinish = "HotFixFinish";
    public static string HotFixSuccess = "HotFixSuccess";
    public static string HotFixFailed = "HotFixFailed";

    public static string SdkAuthStart = "SdkAuthStart";
    public static string SdkAuthSuccess = "SdkAuthSuccess";
    public static string SdkAuthFailed = "SdkAuthFailed";

    public static string DownloadNoticeSuccess = "DownloadNoticeSuccess";
    public static string DownloadNoticeFail = "DownloadNoticeFail";
    public static string CloseNotice = "CloseNotice";

    public static string GetServerList = "GetServerList";
    public static string DownloadServerListStart = "DownloadServerListStart";
    public static string DownloadServerError = "DownloadServerError";
    public static string DownloadServerScuccess = "DownloadServerScuccess";
    public static string DownloadServerFailed = "DownloadServerFailed";
    public static string SelectServer = "SelectServer";

    public static string LoginGameStart = "LoginGameStart";
    public static string LoginServerStart = "LoginServerStart";
    public static string ConnectServerResult = "ConnectServerResult";

    public static string OpenCreateRolePanel = "OpenCreateRolePanel";
    public static string CreateRole = "CreateRole";
    public static string LoadRoleDataFinish = "LoadRoleDataFinish";
    public static string LoadResourceStart = "LoadResourceStart";
    public static string LoadResourceFinish = "LoadResourceFinish";

    public static string IosRechargeError = "IosRechargeError";

    public static string DeviceInfo = "DeviceInfo";
}

public class XExtCommonActionType : IExtActionHandler
{
    /// <summary>
    /// Keyed by XExtActionType values. It is public, so outside code can add or replace mappings
    /// after construction.
    /// </summary>
    public Dictionary<string, string> mActionDic = new Dictionary<string, string>();

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a repeated key, so every key added here must be
    /// distinct. HotFixStart and HotFixFinish are not added, so HasAction returns false for them in
    /// this table.
    /// </summary>
    public XExtCommonActionType()
    {
        mActionDic.Add(XExtActionType.Launch, "Launch");

        mActionDic.Add(XExtActionType.GetServerList, "server_list_btn");
        mActionDic.Add(XExtActionType.DownloadNoticeSuccess, "download_notice_succeed");
        mActionDic.Add(XExtActionType.DownloadNoticeFail, "download_notice_fail");
        mActionDic.Add(XExtActionType.CloseNotice, "login_notice");
        mActionDic.Add(XExtActionType.DownloadServerListStart, "serverlist_start");
        mActionDic.Add(XExtActionType.DownloadServerError, "serverlist_error");
        mActionDic.Add(XExtActionType.DownloadServerScuccess, "serverlist_succeed");
        mActionDic.Add(XExtActionType.DownloadServerFailed, "serverlist_faild");
        mActionDic.Add(XExtActionType.SelectServer, "select_server");
        mActionDic.Add(XExtActionType.ConnectServerResult, "connect_server");
        mActionDic.Add(XExtActionType.LoginGameStart, "login_start_game_btn");
        mActionDic.Add(XExtActionType.LoginServerStart, "login_server");
        mActionDic.Add(XExtActionType.LoadRoleDataFinish, "load_role_succeed"); 

        mActionDic.Add(XExtActionType.CheckVersion, "check_version");
        mActionDic.Add(XExtActionType.HotFixPanelShow, "update_show");
        mActionDic.Add(XExtActionType.CheckVersionSucceed, "check_version_succeed");      
        mActionDic.Add(XExtActionType.CheckVersionFailed, "check_version_fail"); 
        mActionDic.Add(XExtActionType.HotFixSuccess, "check_version_download_succeed");
        mActionDic.Add(XExtActionType.HotFixFailed, "check_version_download_fail");
        mActionDic.Add(XExtActionType.HotFixConfirmed, "check_version_update_confirmed");
        mActionDic.Add(XExtActionType.HotFixCancel, "check_version_update_canceled");

        mActionDic.Add(XExtActionType.SdkAuthStart, "thirdpart");
        mActionDic.Add(XExtActionType.SdkAuthSuccess, "thirdpart_succeed");
        mActionDic.Add(XExtActionType.SdkAuthFailed, "thirdpart_fail");
        
        mActionDic.Add(XExtActionType.DeviceInfo, "device_infomation");

        mActionDic.Add(XExtActionType.OpenCreateRolePanel, "show_role_create");
        mActionDic.Add(XExtActionType.CreateRole, "create_role");
        mActionDic.Add(XExtActionType.IosRechargeError, "ios_recharge_error");

        mActionDic.Add(XExtActionType.LoadResourceStart, "LoadStart");
        mActionDic.Add(XExtActionType.LoadResourceFinish, "LoadFinish");
    }

    /// <summary>
    /// This is an exact, case-sensitive key match. A null key throws ArgumentNullException from the
    /// dictionary.
    /// </summary>
    public bool HasAction(string actionType)
    {
        return mActionDic.ContainsKey(actionType);
    }

    /// <summary>
    /// Uses the dictionary indexer, which throws KeyNotFoundException whenever HasAction would
    /// return false. For example, GetActionName(XExtActionType.HotFixStart) throws on this table.
    /// </summary>
    public string GetActionName(string actionType)
    {
        return mActionDic[actionType];
    }
}

/// <summary>
/// Reduced table with launch, hotfix start and success, and resource load start and finish only.
/// HotFixSuccess maps to InstallFinish here, while the common table gives it a different name.
/// </summary>
public class XExtBIActionType : IExtActionHandler
{
    public Dictionary<string, string> mActionDic = new Dictionary<string, string>();

    public XExtBIActionType()
    {
        mActionDic.Add(XExtActionType.Launch, "Launch");
        mActionDic.Add(XExtActionType.HotFixStart, "InstallStart");
        mActionDic.Add(XExtActionType.HotFixSuccess, "InstallFinish");
        mActionDic.Add(XExtActionType.LoadResourceStart, "LoadStart");
        mActionDic.Add(XExtActionType.LoadResourceFinish, "LoadFinish");
    }

    public bool HasAction(string actionType)
    {
        return mActionDic.ContainsKey(actionType);
    }

    /// <summary>
    /// Same indexer lookup as the common table. Any key outside the five added in the constructor
    /// throws KeyNotFoundException.
    /// </summary>
    public string GetActionName(string actionType)
    {
        return mActionDic[actionType];
    }
}
