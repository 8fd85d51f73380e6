/*
 * Runs the whole player against the test server and reads its console output, its files and the
 * server log. The first test starts at version 1, downloads and unpacks the 1-to-2 patch, then
 * starts again and expects no download, along with the reports from both runs, including a planted
 * crash log. Another test checks that Japan platforms send hits as GET queries to the address
 * client_init gives. The last makes the patch download fail, first by hiding the file and then
 * through a raw socket server that cuts the transfer short, and checks the failed panel and its
 * retry.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class LaunchTests
{
    [Fact]
    public void FirstStartUpdatesFromOneToTwoAndTheNextIsUpToDate()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            // The planted crash file must be gone after the first run, and its text must turn up
            // among the reports.
            Directory.CreateDirectory(Path.Combine(persistent, "ErrorLog"));
            File.WriteAllText(Path.Combine(persistent, "ErrorLog/Crash-1.log"), "native crash at 0xdead");
            StringBuilder first = new StringBuilder();
            Assert.Equal(0, Support.RunPlayer(persistent, first));
            string output = first.ToString();
            Assert.Contains("Finish BreakpointDownload: http://127.0.0.1:" + server.Port + "/update/Android_1_2.zip", output);
            Assert.Contains("extract: update.pack", output);
            Assert.Contains("XLostPlanet.SetClientInitResult: {\"resourceUpdate\"", output);
            Assert.Contains("XMain started", output);
            Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(persistent, "update/bundle_version.txt")));
            Assert.StartsWith("amount:1,", File.ReadAllText(Path.Combine(persistent, "update/local.info")));
            Assert.False(File.Exists(Path.Combine(persistent, "update.pack")));
            Assert.Contains("url_request:http://127.0.0.1:" + server.Port + "/client_init", File.ReadAllText(Path.Combine(persistent, "logs/game.log")));
            Assert.False(Directory.Exists(Path.Combine(persistent, "ErrorLog")));
            // Reports are awaited with a limit of 10; firstReports marks the length of the log so
            // far, so later checks can tell the second run's lines apart by offset.
            Assert.True(Support.Wait(() => server.Output.Contains("|first_time=True|"), 10), server.Output);
            string firstReports = server.Output;

            StringBuilder second = new StringBuilder();
            Assert.Equal(0, Support.RunPlayer(persistent, second));
            Assert.DoesNotContain("BreakpointDownload", second.ToString());
            Assert.Contains("XMain started", second.ToString());

            string reports = server.Output;
            // Only the log past the first run's length is searched, so first_time=False must come
            // from the second run.
            Assert.Contains("|first_time=False|", reports.Substring(firstReports.Length));
            Assert.Contains("\"at\":\"crush\",\"msg\":\"ctime=", reports);
            Assert.Contains("native crash at 0xdead", reports);
            Assert.Contains("\"at\":\"Launch\",\"msg\":\"ver=1|", reports);
            Assert.Contains("\"at\":\"check_version\",\"msg\":\"version=1\"", reports);
            // The first run finds version 1 against server 2 and unpacks; the second, already at
            // 2, skips.
            Assert.Contains("\"at\":\"check_version_succeed\",\"msg\":\"version=1|ser_version=2|reason=unpack_ok\"", reports);
            Assert.Contains("\"at\":\"check_version_succeed\",\"msg\":\"version=2|ser_version=2|reason=skip\"", reports);
        }
    }

    [Fact]
    public void JapanPlatformsSendBIHitsToTheAddressClientInitGives()
    {
        using (TestServer server = new TestServer())
        {
            Assert.Equal(0, Support.RunPlayer(Support.Persistent(server.Port, "japan_test"), new StringBuilder()));
            Assert.Contains("GET /bi?appid=YOUR_BI_APP_ID_ANDROID&ip=", server.Output);
            // The v1 field is URL-encoded, and %7Bver%3A1%2C is {ver:1, once decoded.
            Assert.Contains("&action=Launch&v1=%7Bver%3A1%2C", server.Output);

            // Passing server lets the job read the log through Sandbox.Server.
            Sandbox.Run(Support.Persistent(server.Port, "japan_test"), ReportAValueWithSeparators, server: server);
            // The & and = inside a value are percent-encoded as %26 and %3D, so they cannot split
            // the query.
            Assert.Contains("&action=Launch&v1=%7Bnote%3Aa%26b%3Dc%7D&", server.Output);
        }
    }

    static void ReportAValueWithSeparators()
    {
        Sandbox.Until(Program.LauncherEnded);
        XExtReportManager.ReportData(XExtActionType.Launch, new Dictionary<string, object> { { "note", "a&b=c" } }, true);
        Sandbox.Until(() => Sandbox.Server.Output.Contains("&v1=%7Bnote"));
    }

    [Fact]
    public void FailedDownloadOpensTheFailedPanelWhoseRetryDownloadsAgain()
    {
        using (TestServer server = new TestServer())
        {
            string zip = Path.Combine(server.Root, "update/Android_1_2.zip");
            // With the patch moved away, the download fails; the job restores the file before
            // pressing Retry.
            File.Move(zip, zip + ".away");
            Sandbox.Run(Support.Persistent(server.Port), RetryFailedDownload, zip);

            using (RawServer raw = new RawServer(server.Root, FailAfterTheSize))
            {
                // Only the update download address in client_init is rewritten, so the gate stays
                // on the normal server and the zip comes from the raw one, which counts its GETs.
                Support.Replace(Path.Combine(server.Root, "client_init.json"), server.Port + "/update/", raw.Port + "/update/");
                // Both runs against the raw server are expected to end on XResUpdate_6.
                Sandbox.Run(Support.Persistent(server.Port), Sandbox.ShowsPanel, "XResUpdate_6");
                Sandbox.Run(Support.Persistent(server.Port), Sandbox.ShowsPanel, "XResUpdate_6");
            }
        }
    }

    /// <summary>The first GET gives the size, the second fails, and the ones after are reset midway.</summary>
    static void FailAfterTheSize(Socket client, byte[] zip, int get)
    {
        // GETs are counted from 0: get 0 is answered with the whole file, and get 1 with a 500 and
        // no body.
        if (get == 1)
        {
            RawServer.Reply(client, "500 Internal Server Error", 0, zip, 0, 0);
            return;
        }
        // From get 2 on, the last argument is 100 instead of the file length, and the connection
        // is then cut.
        RawServer.Reply(client, "200 OK", zip.Length, zip, 0, get == 0 ? zip.Length : 100);
        if (get > 1)
        {
            Thread.Sleep(300);
            // Lingering with a zero timeout makes closing the socket send a TCP reset instead of a
            // normal shutdown, after a 300 ms pause.
            client.LingerState = new LingerOption(true, 0);
        }
    }

    static void RetryFailedDownload()
    {
        Sandbox.Until(() => XLauncher.Inst.mExtUpdatePanel != null && XLauncher.Inst.mExtUpdatePanel.gameObject.activeSelf);
        Transform panel = XLauncher.Inst.mExtUpdatePanel.transform;
        // The panel must show the XResUpdate_6 text and offer an active Retry button.
        Assert.Equal(XExtTextIndexSetting.Inst.GetTextContentByStringKey("XResUpdate_6"), panel.Find("Msg/content").GetComponent<UILabel>().text);
        Assert.True(panel.Find("Msg/RetryBtn").gameObject.activeSelf);

        File.Move(Sandbox.Data + ".away", Sandbox.Data);
        GameObject retry = panel.Find("Msg/RetryBtn").gameObject;
        // The click is raised straight through UIEventListener's onClick handler.
        UIEventListener.Get(retry).onClick(retry);
        Sandbox.Until(Program.LauncherEnded);
        Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(Application.persistentDataPath, "update/bundle_version.txt")));
    }
}
