/*
 * Drives XExtReportManager inside the launcher and checks what the server received. Posts picks
 * the JSON batches out of the server log by action name, and each test counts or searches them.
 * The tests cover batching and saving of unsent events across two runs, the names sent for the
 * game-facing report calls, and reporting stopping once sends keep failing.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>XExtReportManager as the launcher sets it up, posting to the stand-in server.</summary>
public class ReportTests
{
    static string[] Posts(TestServer server, string action)
    {
        // Posted batches appear in the server log as lines starting with [{; a batch is picked
        // once, however many of its events carry the action.
        return Array.FindAll(server.Output.Split('\n'), line => line.StartsWith("[{") && line.Contains("\"at\":\"" + action + "\""));
    }

    [Fact]
    public void QueuedEventsGoInBatchesOfFifteenAndUnsentOnesAreSavedForTheNextRun()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            Sandbox.Run(persistent, QueueAndSave, server: server);
            Assert.Equal(2, Posts(server, "error").Length);
            // Twenty queued errors split into one batch of 15 and one of 5.
            Assert.Equal(15, Support.Count(Posts(server, "error")[0], "\"at\":\"error\""));
            Assert.Equal(5, Support.Count(Posts(server, "error")[1], "\"at\":\"error\""));
            Assert.Contains("\"msg\":\"ctime=", Posts(server, "error")[0]);
            // Once the network turns to carrier data, login_server must not be posted but saved to
            // report_data.txt.
            Assert.Empty(Posts(server, "login_server"));
            Assert.Contains("\"at\":\"login_server\"", File.ReadAllText(Path.Combine(persistent, "report_data.txt")));

            // The next run sends the saved event once and deletes the file.
            Sandbox.Run(persistent, SendSaved, server: server);
            Assert.Single(Posts(server, "login_server"));
            Assert.False(File.Exists(Path.Combine(persistent, "report_data.txt")));
        }
    }

    static void QueueAndSave()
    {
        Sandbox.Until(Program.LauncherEnded);
        for (int i = 0; i < 20; ++i)
        {
            XExtReportManager.ReportError("failure " + i, "at nowhere");
        }
        // Both error batches must have gone out before the network type changes.
        Sandbox.Until(() => Posts(Sandbox.Server, "error").Length >= 2);
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        XExtReportManager.ReportData(XExtActionType.LoginServerStart);
        // The host runs frames for a while so the manager handles the new event before UnInit.
        Host.Run(() => false, 1);
        XExtReportManager.UnInit();
    }

    static void SendSaved()
    {
        Sandbox.Until(Program.LauncherEnded);
        Sandbox.Until(() => Posts(Sandbox.Server, "login_server").Length > 0);
    }

    [Fact]
    public void GameFacingCallsSendTheirMappedNamesAndUnknownActionsNothing()
    {
        using (TestServer server = new TestServer())
        {
            Sandbox.Run(Support.Persistent(server.Port), CallGameFacing, server: server);
            Assert.Single(Posts(server, "serverlist_succeed"));
            Assert.Single(Posts(server, "server_list_btn"));
            Assert.Contains("\"at\":\"select_server\",\"msg\":\"select_sid=3\"", server.Output);
            Assert.Contains("\"at\":\"connect_server\",\"msg\":\"select_sid=3|account=abc|status=1\"", server.Output);
            Assert.Single(Posts(server, "download_notice_succeed"));
            // ReportData with an unknown name returns true, yet nothing named NoSuchAction reaches
            // the server.
            Assert.DoesNotContain("NoSuchAction", server.Output);
        }
    }

    static void CallGameFacing()
    {
        Sandbox.Until(Program.LauncherEnded);
        XExtReportManager.OnServerlistSuccess();
        XExtReportManager.OnServerListBtn();
        XExtReportManager.OnSelectServer(3);
        XExtReportManager.OnConnectServer(3, "abc", 1);
        Assert.True(XExtReportManager.ReportData("NoSuchAction", true));
        string[] sent = { "serverlist_succeed", "server_list_btn", "select_server", "connect_server" };
        // The job waits until all four mapped names have arrived before the run ends.
        Sandbox.Until(() => Array.TrueForAll(sent, action => Posts(Sandbox.Server, action).Length > 0));
    }

    [Fact]
    public void ThreeFailedSendsStopReporting()
    {
        using (TestServer server = new TestServer())
        {
            int closed = Support.ClosedPort();
            // Only the log address in client_init moves to a closed port, so the gate still
            // answers while every report send fails, and isRunning must turn false.
            Support.Replace(Path.Combine(server.Root, "client_init.json"), "127.0.0.1:" + server.Port + "/log", "127.0.0.1:" + closed + "/log");
            Sandbox.Run(Support.Persistent(server.Port), FailThrice);
        }
    }

    static void FailThrice()
    {
        Sandbox.Until(() => !XExtReportManager.isRunning);
    }
}
