// The start: does the engine's part for the launcher (platform, paths, screen, the scene that
// holds "Main", "UIRoot" and "ScreenMaskCamera") and runs frames until the launcher ends.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Seconds of frames that Host.Run allows before Main gives up and returns 1.
    /// </summary>
    const double TIME_LIMIT = 90;

    public static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        // The first argument, when given, replaces the default persistent folder beside the
        // executable; streaming assets always come from the StreamingAssets folder there.
        Setup(args.Length > 0 ? args[0] : Path.Combine(here, "persistent"), Path.Combine(here, "StreamingAssets"));
        // This only queues level 0. BuildScene runs at the end of the first frame that Host.Run
        // runs, so Setup must have registered it before this call.
        Application.LoadLevel(0);
        if (Host.Run(LauncherEnded, TIME_LIMIT))
        {
            Console.WriteLine("launcher ended");
            return 0;
        }
        Console.WriteLine("time limit passed");
        return 1;
    }

    public static void Setup(string persistentDataPath, string streamingAssetsPath)
    {
        Application.platform = RuntimePlatform.Android;
        // A relative argument is made absolute against the current directory and then created, so
        // the scripts can write there from the first frame.
        Application.persistentDataPath = Path.GetFullPath(persistentDataPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        Application.streamingAssetsPath = Path.GetFullPath(streamingAssetsPath);
        // The data path is the parent of the StreamingAssets folder, so /app/StreamingAssets gives
        // /app.
        Application.dataPath = Path.GetDirectoryName(Application.streamingAssetsPath);
        Screen.width = 1280;
        Screen.height = 720;
        Host.RegisterLevel(0, BuildScene);
    }

    public static bool LauncherEnded()
    {
        GameObject main = GameObject.Find("Main");
        XLauncher launcher = main == null ? null : main.GetComponent<XLauncher>();
        // The launcher counts as ended once its own XLauncher on Main is disabled. Before level 0
        // is built, Main is missing and this stays false.
        return launcher != null && !launcher.enabled;
    }

    /// <summary>Level 0: the scene objects the scripts find, then XLauncher on "Main".</summary>
    public static void BuildScene()
    {
        GameObject main = new GameObject("Main");

        GameObject uiRoot = new GameObject("UIRoot");
        GameObject uiCamera = Node("Camera", uiRoot.transform, typeof(Camera), typeof(UICamera));
        uiCamera.GetComponent<Camera>().orthographicSize = 1f;
        Transform panelRoot = Node("PanelRoot", uiRoot.transform).transform;
        foreach (string side in new[] { "Center", "Top", "Bottom", "Left", "Right" })
        {
            Node(side, panelRoot);
        }
        // Center can be found here because the loop above has just made it under PanelRoot.
        GameObject logo = Node("ExtLogo", panelRoot.Find("Center"), typeof(UITexture), typeof(TweenAlpha));
        GameObject label = Node("Label", Node("Container", logo.transform).transform, typeof(UILabel));
        Node("Cycle", label.transform, typeof(UITexture));
        // The label starts inactive, so Host.Frame skips its behaviours and those of Cycle until
        // something activates it.
        label.SetActive(false);

        GameObject maskCamera = new GameObject("ScreenMaskCamera");
        maskCamera.AddComponent<Camera>();
        XScreenMask mask = maskCamera.AddComponent<XScreenMask>();
        mask.mTextureAspectRatio = 0.125f;
        mask.mUpMaskTexture = Node("UpMask", maskCamera.transform, typeof(MeshFilter), typeof(Renderer));
        mask.mDownMaskTexture = Node("DownMask", maskCamera.transform, typeof(MeshFilter), typeof(Renderer));

        // XLauncher goes on Main last, after every object it may look up has been made.
        main.AddComponent<XLauncher>();
    }

    static GameObject Node(string name, Transform parent, params Type[] components)
    {
        GameObject go = new GameObject(name);
        // Each node is parented at once, so the transform.Find and Find calls above can reach it
        // by name.
        go.transform.parent = parent;
        foreach (Type type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }
}
