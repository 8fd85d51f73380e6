using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Posts a message to a server over HTTP on a background task; poll isDone, then read error or
/// text. The error names "failed connect" when the server can't be reached and "resolve" when the
/// host name can't be resolved.
/// </summary>
public class XPackMessage
{
    private volatile bool mIsDone;

    public bool isDone { get { return mIsDone; } }
    public string error { get; private set; }
    public string text { get; private set; }

    public XPackMessage(string url, string content)
    {
        Task.Run(() => Post(url, content));
    }

    private void Post(string url, string content)
    {
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (Stream body = request.GetRequestStream())
            {
                body.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
        }
        catch (WebException e)
        {
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                error = string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription);
            }
            else if (e.Status == WebExceptionStatus.NameResolutionFailure)
            {
                error = "could not resolve host: " + e.Message;
            }
            else if (e.Status == WebExceptionStatus.ConnectFailure)
            {
                error = "failed connect: " + e.Message;
            }
            else
            {
                error = e.Message;
            }
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        mIsDone = true;
    }
}
