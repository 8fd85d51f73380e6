// Stand-in for the device's Java side, under the Java class names the scripts use
// (AndroidJavaClass finds them by name): the game's helper class and the player activity.
using System;
using System.IO;
using UnityEngine;

namespace com.vortex.lost.helper
{
    public class LostHelper
    {
        public static void HideAndroidButton()
        {
            Debug.Log("LostHelper.HideAndroidButton");
        }

        /// <summary>Free bytes on the drive that holds path.</summary>
        public static long CheckAvailableSpace(string path)
        {
            return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
        }

        public static void InsallApk(string path)
        {
            Debug.Log("LostHelper.InsallApk: " + path);
        }

        public static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        public static string GetIMEI()
        {
            return SystemInfo.deviceUniqueIdentifier;
        }
    }
}

namespace com.unity3d.player
{
    public class UnityPlayer
    {
        public static UnityPlayerActivity currentActivity = new UnityPlayerActivity();
    }

    public class UnityPlayerActivity
    {
        public string ErrorLogPath;

        public string getPackageName()
        {
            return "com.vortex.lost";
        }

        public void SetErrorLogPath(string path)
        {
            ErrorLogPath = path;
        }

        public string GetAdvertiseId()
        {
            return string.Empty;
        }

        public string GetAppMetaData(string key)
        {
            return string.Empty;
        }
    }
}
