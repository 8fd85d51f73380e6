using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in game server on a free loopback port, serving a copy of its default folder.</summary>
public sealed class TestServer : MarshalByRefObject, IDisposable
{
    readonly Process mProcess;
    readonly StringBuilder mOutput = new StringBuilder();

    public int Port { get; private set; }
    public string Root { get; private set; }

    public TestServer()
    {
        Root = Support.TempDir();
        Support.CopyDir(Path.Combine(Support.Bin, "www"), Root);
        Port = Support.ClosedPort();
        string reply = Path.Combine(Root, "client_init.json");
        Support.Replace(reply, ":8090", ":" + Port);
        mProcess = Support.Mono("GameServer.exe", Port + " " + Root, mOutput);
        Assert.True(Support.Wait(() => Output.Contains("game server on"), 10), Output);
    }

    public string Output { get { lock (mOutput) return mOutput.ToString(); } }

    public void Dispose()
    {
        mProcess.Kill();
        mProcess.WaitForExit();
    }
}

/// <summary>
/// A loopback server for the update folder that answers each plain GET of a zip with the test's own
/// reply (given the zip and how many such GETs came before), a ranged GET with the rest of the file,
/// and any other GET with the whole file.
/// </summary>
public sealed class RawServer : IDisposable
{
    readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
    readonly StringBuilder mRequests = new StringBuilder();

    public RawServer(string root, Action<Socket, byte[], int> zipReply)
    {
        mListener.Start();
        new Thread(() => Serve(root, zipReply)) { IsBackground = true }.Start();
    }

    public int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }
    public string Requests { get { lock (mRequests) return mRequests.ToString(); } }

    void Serve(string root, Action<Socket, byte[], int> zipReply)
    {
        int zipGets = 0;
        byte[] buffer = new byte[4096];
        while (true)
        {
            Socket client;
            try { client = mListener.AcceptSocket(); } catch (SocketException) { return; }
            string head = string.Empty;
            int read = 1;
            while (!head.Contains("\r\n\r\n") && read > 0)
            {
                read = client.Receive(buffer);
                head += Encoding.ASCII.GetString(buffer, 0, read);
            }
            lock (mRequests) mRequests.Append(head);
            string path = head.Split(' ')[1];
            byte[] file = File.ReadAllBytes(root + path);
            int range = head.IndexOf("Range: bytes=");
            if (range >= 0)
            {
                int start = int.Parse(head.Substring(range + 13).Split('-')[0]);
                Reply(client, "206 Partial Content", file.Length - start, file, start, file.Length - start);
            }
            else if (path.EndsWith(".zip"))
            {
                zipReply(client, file, zipGets++);
            }
            else
            {
                Reply(client, "200 OK", file.Length, file, 0, file.Length);
            }
            client.Close();
        }
    }

    /// <summary>Sends a reply that announces length bytes and sends count of them.</summary>
    public static void Reply(Socket client, string status, int length, byte[] data, int offset, int count)
    {
        client.Send(Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, length)));
        client.Send(data, offset, count, SocketFlags.None);
    }

    public void Dispose()
    {
        mListener.Stop();
    }
}

public static class Support
{
    public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void CopyDir(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>A persistent data folder whose platform table points the gate at the test server.</summary>
    public static string Persistent(int port, string platform = "android_test")
    {
        string dir = TempDir();
        string table = "setting/logininfo/platform.bytes";
        Directory.CreateDirectory(Path.Combine(dir, "setting/logininfo"));
        File.WriteAllText(Path.Combine(dir, table), File.ReadAllText(Path.Combine(Bin, "StreamingAssets", table)).Replace(":8090", ":" + port).Replace("android_test", platform));
        return dir;
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int ClosedPort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static Process Mono(string exe, string args, StringBuilder output)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + args);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process process = Process.Start(info);
        DataReceivedEventHandler collect = (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Runs the player as its own process on the persistent folder; returns its exit code.</summary>
    public static int RunPlayer(string persistent, StringBuilder output)
    {
        Process process = Mono("Player.exe", persistent, output);
        bool exited = process.WaitForExit(120000);
        lock (output) Assert.True(exited, output.ToString());
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Writes a zip of the files (name, content, ...) and its .info beside it, in the server's update folder.</summary>
    public static void Package(string root, string name, string info, params string[] files)
    {
        string zip = Path.Combine(root, "update", name + ".zip");
        using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream stream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zip)))
        {
            for (int i = 0; i < files.Length; i += 2)
            {
                stream.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(files[i]));
                byte[] data = Encoding.UTF8.GetBytes(files[i + 1]);
                stream.Write(data, 0, data.Length);
            }
        }
        File.WriteAllText(Path.Combine(root, "update", name + ".info"), info + ",packsize:" + new FileInfo(zip).Length);
    }

    public static int Count(string text, string part)
    {
        return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }

    public static void Replace(string file, string from, string to)
    {
        File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
    }

    public static bool Wait(Func<bool> condition, double seconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}

/// <summary>
/// Runs the launcher as the player starts it, in an AppDomain of its own so that its statics start
/// clean, and runs a scenario there that steps the frames and looks at the launcher's state.
/// </summary>
public class Sandbox : MarshalByRefObject
{
    /// <summary>The data handed to the scenario.</summary>
    public static string Data;
    /// <summary>The test's game server, for a scenario that waits until what it sent has arrived.</summary>
    public static TestServer Server;

    public static void Run(string persistent, Action scenario, string data = null, string streamingAssets = null, TestServer server = null)
    {
        AppDomainSetup setup = new AppDomainSetup();
        setup.ApplicationBase = Support.Bin;
        AppDomain domain = AppDomain.CreateDomain("launcher", null, setup);
        try
        {
            Sandbox remote = (Sandbox)domain.CreateInstanceAndUnwrap(typeof(Sandbox).Assembly.FullName, typeof(Sandbox).FullName);
            remote.Execute(persistent, streamingAssets ?? Path.Combine(Support.Bin, "StreamingAssets"), scenario, data, server);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    public void Execute(string persistent, string streamingAssets, Action scenario, string data, TestServer server)
    {
        try
        {
            Data = data;
            Server = server;
            Program.Setup(persistent, streamingAssets);
            Application.LoadLevel(0);
            scenario();
        }
        catch (Exception e)
        {
            throw new Exception(e.ToString());
        }
    }

    /// <summary>Runs frames until the update panel is shown, and gives it.</summary>
    public static Transform Panel()
    {
        Until(() => XLauncher.Inst.mExtUpdatePanel != null && XLauncher.Inst.mExtUpdatePanel.gameObject.activeSelf);
        return XLauncher.Inst.mExtUpdatePanel.transform;
    }

    public static void AssertPanel(string key, params object[] args)
    {
        string shown = PanelText();
        Assert.Equal(Text(key, args), shown);
    }

    /// <summary>A scenario: the update panel shows the text whose key is the data.</summary>
    public static void ShowsPanel()
    {
        AssertPanel(Data);
    }

    public static string PanelText()
    {
        return Panel().Find("Msg/content").GetComponent<UILabel>().text;
    }

    /// <summary>Clicks a button of the update panel, as NGUI would.</summary>
    public static void Click(string button)
    {
        GameObject go = Panel().Find("Msg/" + button).gameObject;
        Assert.True(go.activeSelf, button);
        UIEventListener.Get(go).onClick(go);
    }

    public static string Text(string key, params object[] args)
    {
        return XExtTextIndexSetting.Inst.GetTextContentByStringKey(key, args);
    }

    /// <summary>Runs frames until the condition holds.</summary>
    public static void Until(Func<bool> condition, double seconds = 30)
    {
        Assert.True(Host.Run(condition, seconds), "timed out");
    }
}
