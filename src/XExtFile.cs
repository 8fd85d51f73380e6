/*
 * Reads a file synchronously: XExtLostPath resolves the path, WWW fetches it, and the calling
 * thread sleeps in 1 ms steps until the fetch is done. Any WWW error returns null.
 */
using System.Threading;
using System.Text;

using UnityEngine;

class XExtFile
{
    public static string ReadFileToString(string filename, XExtLostPath.ResourceType resourceType, XExtLostPath.SearchLevel searchLevel = XExtLostPath.SearchLevel.Auto)
    {
        byte[] fileResult = ReadFile(filename, resourceType, searchLevel);
        if (fileResult == null)
        {
            return null;
        }

        // A null read stays null; otherwise the bytes are decoded as UTF-8.
        return Encoding.UTF8.GetString(fileResult);
    }

    public static byte[] ReadFile(string filename, XExtLostPath.ResourceType resourceType, XExtLostPath.SearchLevel searchLevel = XExtLostPath.SearchLevel.Auto)
    {
        string readPath = XExtLostPath.Inst.GetPath(filename, resourceType, searchLevel);
        WWW readWWW = new WWW(readPath);
        while (!readWWW.isDone)
        {
            Thread.Sleep(1);
        }

        if (!string.IsNullOrEmpty(readWWW.error))
        {
            readWWW.Dispose();
            return null;
        }

        byte[] bytes = readWWW.bytes;
        readWWW.Dispose();
        return bytes;
    }
}
