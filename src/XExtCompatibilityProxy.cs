/*
 * A lazily created singleton that routes persistent-data file access through
 * XExtPersistentDataPathHelper and rejects null paths before delegating. It also uploads crash
 * logs left in the ErrorLog folder, then tells the current Android activity where to write new
 * ones. It also offers a Wi-Fi check based on Unity's reachability value.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

using ICSharpCode.SharpZipLib.Zip;

public class XExtCompatibilityProxy
{
    private XExtPersistentDataPathHelper mExtPersistentDataPathHelper;
    private static XExtCompatibilityProxy mInstance = null;
    private XExtCompatibilityProxy()
    {
        mExtPersistentDataPathHelper = new XExtPersistentDataPathHelper();
    }
    /// <summary>
    /// Created on first access, which builds the path helper once for all later calls.
    /// </summary>
    public static XExtCompatibilityProxy Inst
    {
        get
        {
            if (mInstance == null)
            {
                mInstance = new XExtCompatibilityProxy();
            }

            return mInstance;
        }
    }

    public string GetPersistentDataPath()
    {
        return mExtPersistentDataPathHelper.PersistentDataPath;
    }

    public string GetErrorLogPath()
    {
        return mExtPersistentDataPathHelper.PersistentDataPath + "/ErrorLog/";
    }

    public bool PersistentDataPathWriteByte(string path, byte data)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
   
        return mExtPersistentDataPathHelper.WriteByte(path, data);
    }

    /// <summary>
    /// Only null is rejected here, so an empty path reaches the helper, unlike in the single-byte
    /// write and the read.
    /// </summary>
    public bool PersistentDataPathWriteBytes(string path, byte[] data, int offset, int count)
    {
        if (path == null || data == null)
        {
            return false;
        }

        return mExtPersistentDataPathHelper.WriteBytes(path, data, offset, count);
    }

    public byte[] PersistentDataPathReadData(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        return mExtPersistentDataPathHelper.ReadData(path);
    }

    private void ReportCrashFile()
    {
        try
        {
            DirectoryInfo crashDir = new DirectoryInfo(GetErrorLogPath());
            if (crashDir.Exists)
            {
                // Only files matching Crash-*.log are sent, each decoded as UTF-8 and reported
                // with an empty first argument.
                FileInfo[] fileInfoArray = crashDir.GetFiles("Crash-*.log");
                if (fileInfoArray == null || fileInfoArray.Length == 0)
                {
                    return;
                }

                foreach (FileInfo fileInfo in fileInfoArray)
                {
                    FileStream fileStream = fileInfo.OpenRead();
                    byte[] textBuffer = new byte[fileStream.Length];
                    fileStream.Read(textBuffer, 0, textBuffer.Length);
                    fileStream.Close();
                    XExtReportManager.ReportCrash(string.Empty, Encoding.UTF8.GetString(textBuffer));
                }

                // The whole ErrorLog directory is deleted recursively after sending. If any step
                // throws, the error is logged and the directory is kept, so logs already sent
                // would be sent again next time.
                crashDir.Delete(true);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }   
    }

    public void ReportCrashLogFile()
    {
        // Existing logs are reported and cleared before the Java side is given the same ErrorLog
        // path.
        ReportCrashFile();

        try
        {
            AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
            jo.Call("SetErrorLogPath", GetErrorLogPath());
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }
    }

    public bool IsWifiConnected()
    {
        // Only local-area reachability counts as Wi-Fi; a carrier data connection returns false.
        if (Application.internetReachability != NetworkReachability.ReachableViaLocalAreaNetwork)
        {
            Debug.Log(string.Format("当前wifi网络不可用 {0}", Application.internetReachability));
            return false;
        }

        return true;
    }
}
