/*
 * Declares the data that resource updates pass around: each file's path, MD5 and size, the package
 * kinds, a download-and-extract request, and a success-or-error completion callback.
 */
using UnityEngine;

using LitJson;

public struct XResFileInfo
{
    public string mPath;
    public string mMD5;
    public int mSize; 
}

enum XPackageType
{
    Small,
    Full
}

public enum XUpdatePackageType
{
    Apk,
    Full,
    Difference
}

public struct XUpdateRequest
{
    public XUpdatePackageType type;

    public string downloadUrl;
    public long downloadSize;
    public string labelText;
    public XUpdateResInfo updateInfo;
    public string savePath;
    public string extractPath;
}

public delegate void ResUpdateDelegate(bool isSuccess, string errorInfo);
