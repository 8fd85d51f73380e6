/*
 * Plain data holders with public fields and no behaviour, each carrying an mIdentity string. They
 * are a single result with a finished flag, a load state holding result lists, arguments and an
 * mRef count, and a working record of loaded versus total counts.
 */
using System.Collections.Generic;

public class XExtWorkingLoadState 
{
    public int mWorking;

    public int mCurrentLoaded;
    public int mTotalCount;
    public XExtResList mResList;
    public string mIdentity;

    public XExtLoadState mLoadState;
}

public class XExtLoadResult
{
    public string mIdentity;
    public object mResult;
    public bool mFinished;
}

public class XExtLoadState
{
    public string mIdentity;
    public int mRef;
    public List<XExtLoadResult> mLoadResults = new List<XExtLoadResult>();
    public List<XExtLoadResult> mRefResults = new List<XExtLoadResult>();
    public object mSingletonResult;
    public object[] mArgs;
    public XExtType mExtType;
}
