// Stand-in for the game's servers (gate, update files, log and BI reports): a small HTTP server on
// loopback, started as "GameServer PORT [WWWDIR]". GET serves files under WWWDIR, honouring
// "Range: bytes=N-" with 206; POST to /name answers WWWDIR/name.json when present, else "OK".
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public static class GameServer
{
    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
        string root = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"));
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        listener.Start();
        Log(string.Format("game server on http://127.0.0.1:{0}/ serving {1}", port, root));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(context, root));
        }
    }

    static void Log(string line)
    {
        lock (typeof(GameServer))
        {
            Console.WriteLine(line);
        }
    }

    static void Serve(HttpListenerContext context, string root)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        try
        {
            string range = request.Headers["Range"];
            Log(string.Format("{0} {1}{2}", request.HttpMethod, request.Url.PathAndQuery, range == null ? string.Empty : " " + range));
            string name = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(root, name));
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Log(reader.ReadToEnd());
                }
                byte[] reply = File.Exists(path + ".json") ? File.ReadAllBytes(path + ".json") : Encoding.UTF8.GetBytes("OK");
                response.ContentLength64 = reply.Length;
                response.OutputStream.Write(reply, 0, reply.Length);
            }
            else if (!path.StartsWith(root) || !File.Exists(path))
            {
                response.StatusCode = 404;
            }
            else
            {
                byte[] data = File.ReadAllBytes(path);
                long start = 0;
                if (range != null && range.StartsWith("bytes="))
                {
                    start = Math.Min(long.Parse(range.Substring(6).Split('-')[0]), data.Length);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", start, data.Length - 1, data.Length));
                }
                response.ContentLength64 = data.Length - start;
                response.OutputStream.Write(data, (int)start, (int)(data.Length - start));
            }
            response.Close();
        }
        catch (Exception e)
        {
            Log("client gone: " + e.Message);
            try { response.Abort(); } catch (Exception) { }
        }
    }
}
