/*
 * Downloads a URL to a file over HTTP and resumes from the bytes already on disk. A first request
 * reads the content length. A sidecar file named after the target plus ".dl" records the URL, and
 * a different URL deletes the partial file so the download starts fresh. The coroutine then
 * requests a byte range starting at the current file length and copies up to 100 KB per frame into
 * the file. Zero-byte reads and disposed streams release the connection, and the next pass
 * reconnects through Reconnect, which retries every two seconds. IsDone and error report the
 * outcome, and mDownloadedBytes and mTotalBytes give progress.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;

using UnityEngine;

public class XBreakpointDownload
{
    // 开始下载写入的位置
    public long mDownloadedBytes = 0;
    // 总计需要下载的大小
    public long mTotalBytes = 0;
    /// <summary>
    /// Set only by ReleaseRequest(true). That covers success, an already complete file and fatal
    /// errors alike, so callers must also check error.
    /// </summary>
    public bool IsDone { get; private set; }

    HttpWebRequest request;
    HttpWebRequest requestGetCount;
    HttpWebRequest reconnectRequest;
    Stream reconnectNetStream;

    WebResponse webResponse;

    Stream netStream;
    public string error = string.Empty;

    /// <summary>
    /// The coroutine runs on the shared helper behaviour, so it does not depend on any caller's
    /// GameObject.
    /// </summary>
    public Coroutine Download(string uri, string saveFile)
    {
        return XExtCoroutineHelper.StartCoroutine(CoBreakpointDownload(uri, saveFile));
    }

    IEnumerator CoBreakpointDownload(string uri, string saveFile)
    {
        Debug.Log("Launch BreakpointDownload: " + uri);
        long contentLength = 0;
        while (true)
        {
            try
            {
                // request is only created here; it is sent later, once a range may have been
                // added. requestGetCount is used only to read the length.
                request = (HttpWebRequest)WebRequest.Create(uri);
                requestGetCount = (HttpWebRequest)WebRequest.Create(uri);
                using (WebResponse countResponse = requestGetCount.GetResponse())
                {
                    contentLength = countResponse.ContentLength;
                }
            }
            catch (Exception ex)
            {
                TimeoutException timeoutEx = ex as TimeoutException;
                if (timeoutEx != null)
                {
                    Debug.Log("create connection " + uri + " timerout, try again later");
                    // A timeout loops straight back and creates both requests again, with no
                    // delay.
                    continue;
                }
                error = ex.Message;
                Debug.LogError(ex.ToString());
                ReleaseRequest(true);
                yield break;
            }
            break;
        }

        long lStartPos = 0;
        FileStream fs = null;

        // 之前写入到本地文件的大小
        // 将文件下载链接保存到本地，如果不同则说明是新文件，删除之前的下载等
        string[] nameSplit = saveFile.Split(new char[] { '\\', '/'});
        // For example, "a/b/c.zip" or "a\b\c.zip" both give "c.zip", so the marker file is
        // "c.zip.dl".
        string filename = nameSplit[nameSplit.Length - 1];
        string oldDownloadUri = XResUpdate.LoadFromDocumentToString(filename + ".dl");
        // A different stored URL means the partial file belongs to another download, so the file
        // and its marker are removed before the new URL is recorded.
        if (!string.IsNullOrEmpty(oldDownloadUri) && oldDownloadUri != uri)
        {
            XResUpdate.DelDocument(filename);
            XResUpdate.DelDocument(filename + ".dl");
        }
        XResUpdate.SaveToDocument(filename + ".dl", uri);

        if (File.Exists(saveFile))
        {
            fs = File.OpenWrite(saveFile);
            lStartPos = fs.Length;
            // If the file already holds at least contentLength bytes (for example 5000 of 5000),
            // nothing is requested and the download counts as done.
            if (contentLength - lStartPos <= 0)
            {
                //已下载
                ReleaseRequest(true);
                fs.Close();
                yield break;
            }
            // OpenWrite starts at position 0, so seeking lStartPos from the current position moves
            // to the end and new data is appended.
            fs.Seek(lStartPos, SeekOrigin.Current);
        }
        else
        {
            fs = new FileStream(saveFile, FileMode.Create);
        }

        if (lStartPos > 0)
        {
            // Asks the server only for bytes from lStartPos onward, which matches where the file
            // position now is.
            request.AddRange(lStartPos);
            Debug.Log(lStartPos);
        }

        // 设置参数
        mTotalBytes = contentLength;
        mDownloadedBytes = lStartPos;
        try
        {
            webResponse = request.GetResponse();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Debug.LogError(ex.ToString());
            ReleaseRequest(true);
            fs.Close();
            yield break;
        }
        netStream = webResponse.GetResponseStream();
        int stepLength = 102400;
        byte[] bytesBuffer = new byte[stepLength];
        int nReadSize = 0;

        // A read that takes longer than 8 seconds throws; the catch below treats it as a timeout
        // and retries.
        netStream.ReadTimeout = 8000;
        while (true)
        {
            yield return null; // delay 1 frame
                               // 不进行delay yield 的话 程序就会Freeze

            if (netStream == null)
            {
                // A null stream means ReleaseRequest ran on an earlier pass. Reconnect requests a
                // range from mDownloadedBytes, and this loop waits frame by frame until
                // reconnectRequest is set.
                ReleaseRequest();
                XExtCoroutineHelper.StartCoroutine(Reconnect(uri));
                while (reconnectRequest == null)
                {
                    yield return null;
                }
                request = reconnectRequest;
                netStream = reconnectNetStream;
                Debug.Log("reconnect to " + uri + " succeed");
            }

            try
            {
                nReadSize = netStream.Read(bytesBuffer, 0, stepLength);
            }
            catch (Exception ex)
            {
                TimeoutException timeoutEx = ex as TimeoutException;
                // Timeouts are recognised either by exception type or by a message containing
                // "timed out"; the same stream is read again.
                if (timeoutEx != null || ex.Message.Contains("timed out"))
                {
                    Debug.Log("download " + uri + " timerout, try again later");
                    nReadSize = 0;
                    continue;
                }

                ObjectDisposedException objectDisposeEx = ex as ObjectDisposedException;
                if (objectDisposeEx != null)
                {
                    Debug.Log("download " + uri + " objectDispose, try again later");
                    // Releasing here nulls netStream, so the next pass goes through the reconnect
                    // branch.
                    ReleaseRequest();
                    nReadSize = 0;
                    continue;
                }

                this.error = ex.Message;
                Debug.LogError(ex.ToString());
                ReleaseRequest(true);
                fs.Close();
                Debug.Log("Finish BreakpointDownload: " + uri);
                yield break;
            }
            if (nReadSize > 0)
            {
                fs.Write(bytesBuffer, 0, nReadSize);
                mDownloadedBytes += nReadSize;

                // Stops once the written bytes reach the first request's length. For example, a
                // 250000-byte total is met on the third 102400-byte step, which reads the
                // remaining 45200 bytes.
                if (mDownloadedBytes >= mTotalBytes)
                {
                    break;
                }
                nReadSize = 0;
            }
            else
            {
                // 连接被提前关闭，重连后从已下载处继续
                ReleaseRequest();
            }
        }
        Debug.Log("Finish BreakpointDownload: " + uri);
        ReleaseRequest(true);
        fs.Close();
    }

    /// <summary>
    /// Closes and nulls the stream, response and request, which makes the read loop reconnect on
    /// its next pass. With endOfDownLoad set, it also aborts the length request and sets IsDone.
    /// </summary>
    void ReleaseRequest(bool endOfDownLoad = false)
    {
        if (netStream != null)
        {
            netStream.Close();
            netStream = null;
        }

        if (webResponse != null)
        {
            webResponse.Close();
            webResponse = null;
        }

        if (request != null)
        {
            request.Abort();
            request = null;
        }

        if (endOfDownLoad)
        {
            if (requestGetCount != null)
            {
                requestGetCount.Abort();
                requestGetCount = null;
            }
            IsDone = true;
        }
    }

    /// <summary>
    /// Writes the webResponse field shared with the main coroutine, so a later ReleaseRequest
    /// closes the reconnected response too. reconnectRequest and reconnectNetStream are set in the
    /// same step with no yield between them, so the waiting loop always sees both.
    /// </summary>
    IEnumerator Reconnect(string uri)
    {
        reconnectRequest = null;
        reconnectNetStream = null;
        while (reconnectRequest == null)
        {
            try
            {
                HttpWebRequest workRequest = (HttpWebRequest)WebRequest.Create(uri);
                workRequest.AddRange(mDownloadedBytes);
                webResponse = workRequest.GetResponse();
                reconnectRequest = workRequest;
            }
            catch
            {
                reconnectRequest = null;
            }
            if (reconnectRequest == null)
            {
                Debug.Log(string.Format("reconnect to {0} failed, try again later", uri));
                yield return new WaitForSeconds(2f);
            }
            else
            {
                reconnectNetStream = webResponse.GetResponseStream();
            }
        }
    }
}
