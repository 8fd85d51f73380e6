/*
 * Drives each update path of the launcher end to end. Every test starts a TestServer on a copy of
 * the www folder and edits its client_init.json reply, its update files or a persistent folder to
 * set up one case. It then runs a scenario in a fresh Sandbox AppDomain, or the Player process,
 * and checks the server log, the panel text or the files left behind. Scenarios read the case's
 * extra value through Sandbox.Data. Several tests run the launcher more than once against one
 * server, so later runs see edits made after earlier ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>The update paths of XResUpdate, each run through the launcher against the stand-in server.</summary>
public class UpdatePathTests
{
    /// <summary>
    /// Path of the server's client_init.json; editing it with Support.Replace changes what the next
    /// launcher run is told.
    /// </summary>
    static string Reply(TestServer server)
    {
        return Path.Combine(server.Root, "client_init.json");
    }

    [Fact]
    public void SmallPackageDownloadsTheFullResourcesOnceAndLoadsFromThem()
    {
        using (TestServer server = new TestServer())
        {
            // Builds update/Android_1.zip and its .info; the file arguments alternate name and
            // content.
            Support.Package(server.Root, "Android_1", "amount:2,size:40,mark:full-1,from:1,to:1",
                "bundle_version.txt", "1.0.1", "ExtLogo.txt", "UITexture/background/loading_1.lost");
            string data = Support.TempDir();
            Support.CopyDir(Path.Combine(Support.Bin, "StreamingAssets"), data);
            // package_type.txt sits in a copied StreamingAssets folder that is passed as the
            // launcher's streaming assets, so the shipped folder is left alone.
            File.WriteAllText(Path.Combine(data, "Android/package_type.txt"), "small");
            string persistent = Support.Persistent(server.Port);

            Sandbox.Run(persistent, RunToEnd, null, data);
            // The first run is pinned at two GETs of the full package. The second run leaves the
            // count at two, so resources/local.info recording mark full-1 is enough to skip the
            // download.
            Assert.Equal(2, Support.Count(server.Output, "GET /update/Android_1.zip"));
            Assert.Contains("mark:full-1", File.ReadAllText(Path.Combine(persistent, "resources/local.info")));
            Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(persistent, "update/bundle_version.txt")));

            Sandbox.Run(persistent, RunToEndLoadingFromResources, null, data);
            Assert.Equal(2, Support.Count(server.Output, "GET /update/Android_1.zip"));
        }
    }

    static void RunToEnd()
    {
        Sandbox.Until(Program.LauncherEnded);
    }

    static void RunToEndLoadingFromResources()
    {
        Sandbox.Until(Program.LauncherEnded);
        // The loading check only passes if ExtLogo.txt now resolves under the persistent resources
        // folder.
        Assert.EndsWith("/resources/ExtLogo.txt", XExtLostPath.Inst.GetResourcesPath("ExtLogo.txt"));
    }

    [Fact]
    public void ExpiredVersionInstallsTheApkOrSendsToTheStore()
    {
        using (TestServer server = new TestServer())
        {
            File.WriteAllText(Path.Combine(server.Root, "update/full.apk"), "apk");
            // Setting expireVer to 1 marks the client expired, and apk_install picks installing
            // over opening a URL.
            Support.Replace(Reply(server), "\"expireVer\": 0", "\"expireVer\": 1");
            Support.Replace(Reply(server), "open_url", "apk_install");
            Sandbox.Run(Support.Persistent(server.Port), InstallApk);

            Support.Replace(Reply(server), "apk_install", "open_url");
            Sandbox.Run(Support.Persistent(server.Port), GotoStore, "http://127.0.0.1:" + server.Port + "/update/full.apk");
        }
    }

    static void InstallApk()
    {
        List<string> logs = new List<string>();
        // The handler is attached before the panel is awaited, so every log line from the download
        // and the click is caught.
        Application.logMessageReceived += (text, stack, type) => logs.Add(text);
        Sandbox.AssertPanel("XExtUpdatePanel_11");
        string apk = Path.Combine(Application.persistentDataPath, "full.apk");
        Assert.Equal("apk", File.ReadAllText(apk));
        Sandbox.Click("OkBtn");
        // After the OkBtn click the install message for the downloaded path must appear exactly
        // twice.
        Assert.Equal(2, logs.FindAll(l => l == "LostHelper.InsallApk: " + apk).Count);
    }

    static void GotoStore()
    {
        List<string> logs = new List<string>();
        Application.logMessageReceived += (text, stack, type) => logs.Add(text);
        Sandbox.AssertPanel("XExtUpdatePanel_3");
        Sandbox.Click("GotoBtn");
        // Sandbox.Data holds the expected URL, the server's full.apk link passed in by the test.
        Assert.Contains("OpenURL: " + Sandbox.Data, logs);
    }

    [Fact]
    public void OnAMobileNetworkTheDownloadWaitsForOk()
    {
        using (TestServer server = new TestServer())
        {
            Sandbox.Run(Support.Persistent(server.Port), ConfirmMobileDownload);
        }
    }

    static void ConfirmMobileDownload()
    {
        // Set before any frame runs, so the launcher sees a mobile network and asks first; the
        // shown size is 0.00MB.
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        Sandbox.AssertPanel("XExtUpdatePanel_1", "0.00MB");
        // Steps frames for 1.5 seconds with a condition that never holds, to show that nothing is
        // downloaded while the question is open.
        Host.Run(() => false, 1.5);
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "update.pack")));
        Sandbox.Click("OkBtn");
        Sandbox.Until(Program.LauncherEnded);
        Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(Application.persistentDataPath, "update/bundle_version.txt")));
    }

    [Fact]
    public void InfoErrorsOpenTheFailedPanelAndRetryAsksClientInitAgain()
    {
        using (TestServer server = new TestServer())
        {
            string info = Path.Combine(server.Root, "update/Android_1_2.info");
            // Moving the info aside makes the first fetch fail; the scenario moves it back through
            // Sandbox.Data before clicking Retry.
            File.Move(info, info + ".away");
            Sandbox.Run(Support.Persistent(server.Port), MissingInfoThenRetry, info);
            // One POST from the first try and one from the retry.
            Assert.Equal(2, Support.Count(server.Output, "POST /client_init"));

            File.WriteAllText(info, "not an update info");
            Sandbox.Run(Support.Persistent(server.Port), Sandbox.ShowsPanel, "XResUpdate_12");

            // A host under .invalid never resolves, so fetching the info fails at the connection
            // and shows XResUpdate_11 rather than the parse error XResUpdate_12.
            Support.Replace(Reply(server), "127.0.0.1:" + server.Port + "/update/", "nosuchhost.invalid/update/");
            Sandbox.Run(Support.Persistent(server.Port), Sandbox.ShowsPanel, "XResUpdate_11");
        }
    }

    static void MissingInfoThenRetry()
    {
        Sandbox.AssertPanel("XResUpdate_10");
        File.Move(Sandbox.Data + ".away", Sandbox.Data);
        Sandbox.Click("RetryBtn");
        Sandbox.Until(Program.LauncherEnded);
    }

    [Fact]
    public void TooLittleSpaceAnUnwritableFileAndABrokenZipStopTheUpdate()
    {
        using (TestServer server = new TestServer())
        {
            string info = Path.Combine(server.Root, "update/Android_1_2.info");
            string good = File.ReadAllText(info);
            // 4398046511104 bytes divided by 1048576 is 4194304 MB, the figure NotEnoughSpace
            // expects.
            File.WriteAllText(info, good.Replace("size:5,", "size:4398046511104,"));
            Sandbox.Run(Support.Persistent(server.Port), NotEnoughSpace);

            File.WriteAllText(info, good);
            string blocked = Support.Persistent(server.Port);
            // real_version.txt of 1 keeps the update folder through cleanup, so the directory
            // below survives and blocks writing bundle_version.txt.
            File.WriteAllText(Path.Combine(blocked, "real_version.txt"), "1");
            Directory.CreateDirectory(Path.Combine(blocked, "update/bundle_version.txt"));
            Sandbox.Run(blocked, BrokenZip);

            byte[] broken = new byte[141];
            File.WriteAllBytes(Path.Combine(server.Root, "update/Android_1_2.zip"), broken);
            Sandbox.Run(Support.Persistent(server.Port), BrokenZip);
        }
    }

    static void NotEnoughSpace()
    {
        Assert.Contains("\n4194304.00MB needed, ", Sandbox.PanelText());
    }

    static void BrokenZip()
    {
        UILabel state = null;
        // Polls the loading label until it shows XResUpdate_13; the label is looked up again on
        // each frame.
        Sandbox.Until(() => XLauncher.Inst.mExtLoading != null && (state = XLauncher.Inst.mExtLoading.transform.Find("Loading/LoadingStateLabel").GetComponent<UILabel>()).text == Sandbox.Text("XResUpdate_13"));
        // A failed unpack must leave neither the pack nor update/local.info behind.
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "update.pack")));
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "update/local.info")));
    }

    [Fact]
    public void ABrokenOffDownloadResumesAndAChangedUrlStartsAfresh()
    {
        using (TestServer server = new TestServer())
        {
            string url = "http://127.0.0.1:" + server.Port + "/update/Android_1_2.zip";
            byte[] zip = File.ReadAllBytes(Path.Combine(server.Root, "update/Android_1_2.zip"));

            string persistent = Support.Persistent(server.Port);
            // The first 100 bytes of the real zip, plus a .dl file naming the same URL, look like
            // a download that broke off.
            File.WriteAllBytes(Path.Combine(persistent, "update.pack"), new List<byte>(zip).GetRange(0, 100).ToArray());
            File.WriteAllText(Path.Combine(persistent, "update.pack.dl"), url);
            Assert.Equal(0, Support.RunPlayer(persistent, new StringBuilder()));
            // The server logs the resumed request with its range.
            Assert.Contains("GET /update/Android_1_2.zip bytes=100-", server.Output);
            Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(persistent, "update/bundle_version.txt")));

            persistent = Support.Persistent(server.Port);
            File.WriteAllBytes(Path.Combine(persistent, "update.pack"), new byte[100]);
            // The .dl names a different URL, so the partial pack is dropped and fetched whole; the
            // count of bytes=100- below stays at one.
            File.WriteAllText(Path.Combine(persistent, "update.pack.dl"), url.Replace("1_2", "0_2"));
            Assert.Equal(0, Support.RunPlayer(persistent, new StringBuilder()));
            Assert.Equal(1, Support.Count(server.Output, "bytes=100-"));
            Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(persistent, "update/bundle_version.txt")));

            // Each plain zip GET announces the full length but sends only 100 bytes and closes.
            // The launcher must follow with a ranged GET, which RawServer answers with the rest.
            using (RawServer raw = new RawServer(server.Root, (client, file, get) => RawServer.Reply(client, "200 OK", file.Length, file, 0, 100)))
            {
                Support.Replace(Reply(server), server.Port + "/update/", raw.Port + "/update/");
                Sandbox.Run(Support.Persistent(server.Port), RunToEnd);
                Assert.Contains("Range: bytes=100-", raw.Requests);
            }
        }
    }

    [Fact]
    public void CleanupClearsWhatAFreshInstallAChangedVersionOrAnUnfinishedUnpackLeft()
    {
        using (TestServer server = new TestServer())
        {
            // No real_version.txt here, so the run is treated as a fresh install: old update files
            // and resources are removed and real_version.txt is written as 1.
            string fresh = Support.Persistent(server.Port);
            Directory.CreateDirectory(Path.Combine(fresh, "resources"));
            Directory.CreateDirectory(Path.Combine(fresh, "update"));
            File.WriteAllText(Path.Combine(fresh, "update/stale.lost"), "x");
            Sandbox.Run(fresh, SetupDone);
            Assert.False(File.Exists(Path.Combine(fresh, "update/stale.lost")));
            Assert.False(Directory.Exists(Path.Combine(fresh, "resources")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(fresh, "real_version.txt")));

            // A last version of 0 differs from the current 1, so the finished update is discarded.
            string updated = Updated(server, "0");
            Sandbox.Run(updated, SetupDone);
            Assert.False(File.Exists(Path.Combine(updated, "update/local.info")));

            string unpacking = Updated(server, "1");
            // An update_processing.info marks an unfinished unpack, which discards
            // update/local.info even though the version matches.
            File.WriteAllText(Path.Combine(unpacking, "update_processing.info"), "amount:1");
            Sandbox.Run(unpacking, SetupDone);
            Assert.False(File.Exists(Path.Combine(unpacking, "update/local.info")));

            string kept = Updated(server, "1");
            Sandbox.Run(kept, SetupDone);
            Assert.True(File.Exists(Path.Combine(kept, "update/local.info")));
        }
    }

    /// <summary>A folder holding a finished update to 2, last started with resources version lastVersion.</summary>
    static string Updated(TestServer server, string lastVersion)
    {
        string persistent = Support.Persistent(server.Port);
        Directory.CreateDirectory(Path.Combine(persistent, "update"));
        File.WriteAllText(Path.Combine(persistent, "update/bundle_version.txt"), "1.0.2");
        File.WriteAllText(Path.Combine(persistent, "update/local.info"), File.ReadAllText(Path.Combine(server.Root, "update/Android_1_2.info")));
        File.WriteAllText(Path.Combine(persistent, "real_version.txt"), lastVersion);
        return persistent;
    }

    static void SetupDone()
    {
        // These checks only need the cleanup, which has already run by the time mResUpdate exists.
        Sandbox.Until(() => XLauncher.Inst.mResUpdate != null);
    }
}
