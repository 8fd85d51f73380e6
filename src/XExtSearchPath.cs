/*
 * Resolves a resource name to a full path by trying an ordered list of prefixes. Each entry pairs
 * a prefix checked on the file system with a prefix returned to the caller; an entry with no check
 * prefix matches unconditionally and ends the search.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

internal class XExtSearchPath
{
    #region SearchPath
    private List<PathInfo> mPathList = new List<PathInfo>();

    private class PathInfo
    {
        public int searchLevel;
        public string checkFileSystem;
        public string returnValue;
    };

    /// <summary>
    /// A null returnValue means the checked prefix is also returned; if both are null, resolving
    /// through that entry throws.
    /// </summary>
    public void AddPath(string checkFileSystem, string returnValue)
    {
        if (returnValue == null)
        {
            returnValue = checkFileSystem;
        }

        PathInfo pathInfo = new PathInfo();
        pathInfo.checkFileSystem = checkFileSystem;
        pathInfo.returnValue = returnValue;
        mPathList.Add(pathInfo);
    }

    /// <summary>
    /// Uses entry level without touching the file system; level must be a valid index even when
    /// finalPath overrides the result.
    /// </summary>
    public string GetFile(int level, string resourceName, string finalPath = null)
    {
        PathInfo pathInfo = mPathList[level];
        if (finalPath != null)
        {
            return finalPath + resourceName;
        }

        if (pathInfo.returnValue == null)
        {
            throw (new Exception(string.Format("fail to get resource file: {0}", resourceName)));
        }

        return pathInfo.returnValue + resourceName;
    }

    /// <summary>
    /// Example: with entries (c/, r/) and (null, d/), x.bin gives r/x.bin if c/x.bin exists, else
    /// d/x.bin, or finalPath plus x.bin when finalPath is given. Returns null if no entry matches.
    /// </summary>
    public string TryGetAvailableFile(string resourceName, string finalPath = null)
    {
        string path = null;

        for (int i = 0; i != mPathList.Count; ++i)
        {
            if (mPathList[i].checkFileSystem == null)
            {
                if (finalPath != null)
                {
                    path = finalPath + resourceName;
                }
                else
                {
                    if (mPathList[i].returnValue == null)
                    {
                        throw (new Exception(string.Format("fail to get resource file: {0}", resourceName)));
                    }
                    path = mPathList[i].returnValue + resourceName;
                }
                break;
            }

            if (File.Exists(mPathList[i].checkFileSystem + resourceName))
            {
                if (mPathList[i].returnValue == null)
                {
                    throw (new Exception(string.Format("fail to get resource file: {0}", resourceName)));
                }
                path = mPathList[i].returnValue + resourceName;
                break;
            }
        }

        return path;
    }
}
#endregion
