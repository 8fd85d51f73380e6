/*
 * Checks the launcher calls the game relies on: the search order of XExtLostPath, the
 * persistent-data helper, asynchronous zip extraction and the static queries on XLauncher and
 * XAndroidDllLoader. The path checks create files in the document folder between calls, so the
 * answer can be seen moving from the bundled copy to the persistent one. The zip test builds a
 * three-entry package and a 64-byte file of zeros, then extracts with each overwrite mode and with
 * filters. The last test plants a start-time record, then checks first-open state, focus handling
 * and node paths, and checks that Reset runs the game entry again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>Search paths, the persistent data helper, zip extraction and the calls the game makes.</summary>
public class GameFacingTests
{
    [Fact]
    public void SearchLevelsFindResourcesSettingsAndLuaAndTheDataHelperWritesAndReads()
    {
        using (TestServer server = new TestServer())
        {
            Sandbox.Run(Support.Persistent(server.Port), SearchAndStore);
        }
    }

    static void SearchAndStore()
    {
        Sandbox.Until(() => XLauncher.Inst.mLostPath != null);
        XExtLostPath paths = XExtLostPath.Inst;
        string document = Application.persistentDataPath + "/";
        string bundled = Application.streamingAssetsPath + "/";
        Assert.Equal("file://" + bundled + "Android/ExtLogo.txt", paths.GetResourcesPath("ExtLogo.txt"));
        File.WriteAllText(document + "update/ExtLogo.txt", "x");
        // A copy under update/ takes precedence over the bundled one.
        Assert.Equal("file://" + document + "update/ExtLogo.txt", paths.GetResourcesPath("ExtLogo.txt"));
        File.WriteAllText(document + "ExtLogo.txt", "x");
        Assert.Equal(document + "ExtLogo.txt", paths.GetResourcesPath_NoPrefix("ExtLogo.txt"));
        // Asking for a single level returns that level's path whether or not the file is there;
        // resources/ExtLogo.txt was never written.
        Assert.Equal("file://" + document + "resources/ExtLogo.txt", paths.GetPath("ExtLogo.txt", XExtLostPath.ResourceType.Resources, XExtLostPath.SearchLevel.DocumentResources));
        Assert.Equal(bundled + "Android/ExtLogo.txt", paths.GetPath_NoPrefix("ExtLogo.txt", XExtLostPath.ResourceType.Resources, XExtLostPath.SearchLevel.Resources));
        // Settings resolve per file: platform.bytes exists in the document folder that
        // Support.Persistent prepared, while ui_setting.bytes comes from the bundle.
        Assert.Equal("file://" + document + "setting/logininfo/platform.bytes", paths.GetSettingPath("setting/logininfo/platform.bytes"));
        Assert.Equal("file://" + bundled + "setting/ui_setting.bytes", paths.GetSettingPath("setting/ui_setting.bytes"));
        // Lua paths have no Android folder, and even the Document level answers with the bundled
        // lua/main.lua.
        Assert.Equal(bundled + "lua/main.lua", paths.GetLuaPath_NoPrefix("lua/main.lua"));
        Assert.Equal("file://" + bundled + "lua/main.lua", paths.GetPath("lua/main.lua", XExtLostPath.ResourceType.Lua, XExtLostPath.SearchLevel.Document));

        XExtPersistentDataPathHelper helper = new XExtPersistentDataPathHelper();
        Assert.Equal(Application.persistentDataPath, helper.PersistentDataPath);
        string file = document + "a/b/data.bin";
        // WriteBytes stores 2 bytes from offset 1, so {1,2,3,4} leaves {2,3} on disk, and the a/b
        // folders did not have to exist beforehand.
        Assert.True(helper.WriteBytes(file, new byte[] { 1, 2, 3, 4 }, 1, 2));
        Assert.Equal(new byte[] { 2, 3 }, helper.ReadData(file));
        // WriteByte replaces the file rather than appending, so only {7} is read back.
        Assert.True(helper.WriteByte(file, 7));
        Assert.Equal(new byte[] { 7 }, helper.ReadData(file));
        // A missing file reads as null, not as an empty array.
        Assert.Null(helper.ReadData(document + "missing.bin"));

        // Once persistentDataPath names a folder that does not exist, a new helper reports null.
        Application.persistentDataPath = document + "missing";
        Assert.Null(new XExtPersistentDataPathHelper().PersistentDataPath);
    }

    [Fact]
    public void ZipExtractsWithProgressFiltersAndOverwriteRules()
    {
        string dir = Support.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "update"));
        // Three entries, a.txt, b.log and dir/c.txt; every extraction below expects a progress
        // total of 3.
        Support.Package(dir, "pack", "amount:3", "a.txt", "A", "b.log", "B", "dir/c.txt", "C");
        // 64 zero bytes are not a valid zip archive, so this file drives the error path.
        File.WriteAllBytes(Path.Combine(dir, "broken.zip"), new byte[64]);
        // The closed port keeps the gate from answering; dir is passed in and read back as
        // Sandbox.Data, with pack.zip under update/.
        Sandbox.Run(Support.Persistent(Support.ClosedPort()), Extract, dir);
    }

    /// <summary>
    /// Runs one extraction and waits until the progress callback reports done equal to total. total
    /// starts at -1 and done at 0, so the wait cannot end before the first report arrives.
    /// </summary>
    static XAsyncZip Extract(string target, XAsyncZip.Overwrite overwrite, string fileFilter, string directoryFilter, XAsyncZip.ConfirmOverwriteDelegate confirm = null)
    {
        XAsyncZip zip = new XAsyncZip();
        long done = 0, total = -1;
        zip.asyncExtractZipProgress_ = (count, all) => { done = count; total = all; };
        zip.AsyncExtractZip(Path.Combine(Sandbox.Data, "update/pack.zip"), target, overwrite, confirm, fileFilter, directoryFilter, false);
        Sandbox.Until(() => done == total);
        Assert.Equal(3, total);
        return zip;
    }

    static void Extract()
    {
        Sandbox.Until(() => XLauncher.Inst.mLostPath != null);
        string all = Path.Combine(Sandbox.Data, "all");
        Extract(all, XAsyncZip.Overwrite.Always, null, null);
        Assert.Equal("C", File.ReadAllText(Path.Combine(all, "dir/c.txt")));

        string some = Path.Combine(Sandbox.Data, "some");
        // The file filter is a regular expression keeping names that end in .txt, and -dir keeps
        // the dir folder out, so only a.txt is written even though c.txt matches.
        Extract(some, XAsyncZip.Overwrite.Always, "\\.txt$", "-dir");
        Assert.True(File.Exists(Path.Combine(some, "a.txt")));
        Assert.False(File.Exists(Path.Combine(some, "b.log")) || File.Exists(Path.Combine(some, "dir/c.txt")));

        File.WriteAllText(Path.Combine(all, "a.txt"), "old");
        // Never leaves an existing file alone, so a.txt keeps the text old.
        Extract(all, XAsyncZip.Overwrite.Never, null, null);
        Assert.Equal("old", File.ReadAllText(Path.Combine(all, "a.txt")));
        List<string> asked = new List<string>();
        // Prompt calls the delegate once per existing file, in archive order, and overwrites only
        // where it answers true; all three exist from the first extraction, and only b.log is
        // replaced.
        Extract(all, XAsyncZip.Overwrite.Prompt, null, null, name => { asked.Add(Path.GetFileName(name)); return name.EndsWith("b.log"); });
        Assert.Equal(new[] { "a.txt", "b.log", "c.txt" }, asked.ToArray());
        Assert.Equal("old", File.ReadAllText(Path.Combine(all, "a.txt")));
        // Prompt with a null delegate is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new XAsyncZip().AsyncExtractZip(Path.Combine(Sandbox.Data, "update/pack.zip"), all, XAsyncZip.Overwrite.Prompt, null, null, null, false));

        XAsyncZip broken = new XAsyncZip();
        broken.AsyncExtractZip(Path.Combine(Sandbox.Data, "broken.zip"), all, XAsyncZip.Overwrite.Always, null, null, null, false);
        // errorStop is checked straight after the call with no wait, so the failure must already
        // be set when AsyncExtractZip returns.
        Assert.True(broken.errorStop);
    }

    [Fact]
    public void GameFacingCallsAnswerFromTheLauncherAndResetStartsItAgain()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            // The record holds a time 100 XLauncher.GetTime units before now, so the duration read
            // back must lie between 100 and 110.
            File.WriteAllText(Path.Combine(persistent, "start_game_duration.log"), (XLauncher.GetTime() - 100).ToString());
            Sandbox.Run(persistent, CallAndReset);
            // Two client_init posts are expected: one from the first launch and one after Reset.
            Assert.Equal(2, Support.Count(server.Output, "POST /client_init"));
        }
    }

    static void CallAndReset()
    {
        List<string> logs = new List<string>();
        // Log text is collected so the calls below can be counted by message.
        Application.logMessageReceived += (text, stack, type) => logs.Add(text);
        Sandbox.Until(() => XLauncher.Inst.mLostPath != null);
        // IsFirstOpenGame is true early in the launch and becomes false later without any call
        // from the job.
        Assert.True(XLauncher.IsFirstOpenGame());
        Assert.InRange(XLauncher.ReadStartGameDuration(), 100u, 110u);
        Sandbox.Until(() => !XLauncher.IsFirstOpenGame());

        // One HideAndroidButton is logged by the start, and losing then regaining focus adds
        // exactly one more.
        Assert.Single(logs.FindAll(l => l == "LostHelper.HideAndroidButton"));
        Host.SetApplicationFocus(false);
        Host.SetApplicationFocus(true);
        Assert.Equal(2, logs.FindAll(l => l == "LostHelper.HideAndroidButton").Count);

        Assert.Equal(1000002, XLauncher.GetUnifiedQdCode());
        // GetLoginName prefixes the name with 1_.
        Assert.Equal("1_abc", XExtRemoteSetting.GetLoginName("abc"));
        Transform center = GameObject.Find("UIRoot").transform.Find("PanelRoot/Center");
        // GetNodePath joins names from the root down with slashes; given an ancestor, the path
        // starts below it.
        Assert.Equal("UIRoot/PanelRoot/Center", XLauncher.GetNodePath(center));
        Assert.Equal("PanelRoot/Center", XLauncher.GetNodePath(center, center.parent));

        Sandbox.Until(Program.LauncherEnded);
        Assert.Equal("XMain", XAndroidDllLoader.GetAssemblyType("XMain").Name);
        // An unknown type name gives null rather than throwing.
        Assert.Null(XAndroidDllLoader.GetAssemblyType("NoSuchType"));
        // After Reset, one frame is run and the job waits for the launcher to end again; a second
        // XMain started shows the game entry ran twice.
        XAndroidDllLoader.Reset();
        Host.Frame();
        Sandbox.Until(Program.LauncherEnded);
        Assert.Equal(2, logs.FindAll(l => l == "XMain started").Count);
    }
}
