/*
 * Exposes Unity SystemInfo device values as static read-only properties; mOSType and mDeviceOS
 * both return SystemInfo.operatingSystem, so they always hold the same string.
 */
using UnityEngine;

public class XExtDeviceInfo
{
    public XExtDeviceInfo()
    {
    }

    public static string mOSType
    {
        get
        {
            return SystemInfo.operatingSystem;
        }
    }

    public static string mDeviceID
    {
        get
        {
            return SystemInfo.deviceUniqueIdentifier;
        }
    }

    public static string mDeviceModel
    {
        get
        {
            return SystemInfo.deviceModel;
        }
    }

    public static string mDeviceOS
    {
        get
        {
            return SystemInfo.operatingSystem;
        }
    }
}
