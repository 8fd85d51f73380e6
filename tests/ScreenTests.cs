/*
 * Exercises the launcher's screens while the gate port is closed, so every job first waits for the
 * retry panel before it starts. The UI manager test adds a TestWin window, its settings row and
 * two atlas copies to the persistent folder, then follows reference counts on atlases, fonts and
 * textures through SetSprite, release and destroy. The loading screen test times progress and
 * background changes with a stopwatch, then moves the images away to check failed and late loads.
 * The logo and screen mask tests check states, textures, mesh corners and colours.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The UI manager, the loading screen, the logo and the screen mask, with the gate closed so that
/// the launcher waits on its retry panel.
/// </summary>
public class ScreenTests
{
    static void WaitForRetryPanel()
    {
        // Panel text 7 is what a closed gate port shows, as in the gate tests.
        Sandbox.AssertPanel("XExtUpdatePanel_7");
    }

    [Fact]
    public void UIManagerSetsSpritesAndReleasesWhatAWindowHeld()
    {
        string persistent = Support.Persistent(Support.ClosedPort());
        string settings = Path.Combine(Support.Bin, "StreamingAssets/setting/ui_setting.bytes");
        // The appended tab-separated row registers TestWin under Center with the heibian texture
        // and the atlases common3 and common2.
        File.WriteAllText(Path.Combine(persistent, "setting/ui_setting.bytes"), File.ReadAllText(settings) + "\nTestWin\tCenter\t0\t0\t0\t0\t0\tNormal\tUITexture/background/heibian\tcommon3\tcommon2");
        Directory.CreateDirectory(Path.Combine(persistent, "UI/Preload"));
        File.WriteAllText(Path.Combine(persistent, "UI/TestWin.lost"), "{\"type\":\"GameObject\",\"name\":\"TestWin\",\"children\":[" +
            "{\"type\":\"GameObject\",\"name\":\"Icon\",\"components\":[{\"type\":\"UISprite\",\"spriteName\":\"button\"},{\"type\":\"XStringRecorder\",\"mContent\":\"common3\"}]}," +
            "{\"type\":\"GameObject\",\"name\":\"Label\",\"components\":[{\"type\":\"UILabel\"},{\"type\":\"XStringRecorder\",\"mContent\":\"yuehei\"}]}]}");
        // Each copy renames the sprite frame to icon, so frame stays only in common.lost.
        string atlas = File.ReadAllText(Path.Combine(Support.Bin, "StreamingAssets/Android/UI/Preload/common.lost")).Replace("\"frame\"", "\"icon\"");
        File.WriteAllText(Path.Combine(persistent, "UI/Preload/common2.lost"), atlas.Replace("\"name\": \"common\"", "\"name\": \"common2\""));
        File.WriteAllText(Path.Combine(persistent, "UI/Preload/common3.lost"), atlas.Replace("\"name\": \"common\"", "\"name\": \"common3\""));
        Sandbox.Run(persistent, OpenSetAndDestroy);
    }

    static void OpenSetAndDestroy()
    {
        WaitForRetryPanel();
        XExtUIManager manager = XExtUIManager.Inst;
        XExtUIManager.XFontRef font = manager.GetFontRef("yuehei");
        // The count is read before loading, so the window's single extra reference can be
        // measured.
        int fontRefs = font.GetRef();
        XExtUIState state = manager.AsyncLoadUI("TestWin", true);
        // The wait covers the common2 atlas as well as the window itself.
        Sandbox.Until(() => state.mUI != null && manager.GetAtlas("common2") != null);
        Assert.True(state.mUI.activeSelf);
        Assert.Equal(fontRefs + 1, font.GetRef());

        UISprite sprite = state.mUI.transform.Find("Icon").GetComponent<UISprite>();
        // The icon starts on common3, the name its XStringRecorder holds.
        Assert.Same(manager.GetAtlas("common3"), sprite.atlas);
        // Given the window transform, SetSprite moves the sprite to the window's common2 atlas;
        // without it, frame is found in the preloaded common.lost.
        manager.SetSprite(state.mUI.transform, sprite, "button");
        Assert.Same(manager.GetAtlas("common2"), sprite.atlas);
        manager.SetSprite(sprite, "frame");
        Assert.Same(manager.GetAtlas("common.lost"), sprite.atlas);
        Assert.Equal("frame", sprite.spriteName);

        XExtUIManager.XUIAtlasRef atlas = manager.GetAtlasRef("common2");
        atlas.AddRef();
        // One extra AddRef and one ReleaseAtlas leave a count of 1, so each release removes
        // exactly one reference; the same holds for the font below.
        manager.ReleaseAtlas("common2");
        Assert.Equal(1, atlas.GetRef());
        font.AddRef();
        manager.ReleaseFont("yuehei");
        Assert.Equal(fontRefs + 1, font.GetRef());

        Texture texture = (Texture)state.mTextureDict["UITexture/background/heibian"].mResult;
        GameObject window = state.mUI;
        // DestroyUI needs one frame to finish; after it, the window, its heibian texture, both
        // window atlases and its font reference are gone.
        manager.DestroyUI("TestWin");
        Host.Frame();
        Assert.True(window == null && texture == null);
        Assert.Null(manager.GetAtlasRef("common2"));
        Assert.Null(manager.GetAtlasRef("common3"));
        Assert.Equal(fontRefs, font.GetRef());
        Assert.False(manager.IsLoad("TestWin"));

        GameObject panel = XLauncher.Inst.mExtUpdatePanelState.mUI;
        // DestroyAllUIs also removes the launcher's own panel but keeps the preloaded common.lost
        // atlas.
        manager.DestroyAllUIs();
        Host.Frame();
        Assert.Empty(manager.mUIs);
        Assert.True(panel == null);
        Assert.NotNull(manager.GetAtlas("common.lost"));
    }

    [Fact]
    public void LoadingScreenRotatesBackgroundsAndRaisesProgressAtMostOneASecond()
    {
        string data = Support.TempDir();
        Support.CopyDir(Path.Combine(Support.Bin, "StreamingAssets"), data);
        Sandbox.Run(Support.Persistent(Support.ClosedPort()), RunLoadingScreen, data, data);
    }

    static void RunLoadingScreen()
    {
        WaitForRetryPanel();
        Stopwatch watch = Stopwatch.StartNew();
        XExtLoading loading = XLauncher.Inst.ExtLoading;
        loading.Open(true, false);
        Assert.False(loading.transform.Find("Anchor/Label").gameObject.activeSelf);
        // The second Open argument decides whether Anchor/Label is shown.
        loading.Open(true, true);
        Assert.True(loading.transform.Find("Anchor/Label").gameObject.activeSelf);
        UISlider bar = loading.transform.Find("Loading/LoadingProgress").GetComponent<UISlider>();
        UITexture background = loading.transform.Find("Background").GetComponent<UITexture>();
        string first = background.mainTexture.name;

        // The bar climbs toward 0.6 at no more than 1 per second, so after 0.3 s it is above zero
        // but below the elapsed time.
        loading.SetNormalProgress(0.6f);
        Host.Run(() => false, 0.3);
        // A frame's step may include the moments before the watch started.
        Assert.InRange(bar.value, 0.01f, (float)watch.Elapsed.TotalSeconds + 0.05f);
        Host.Run(() => false, 0.5);
        // After 0.8 s in all it has reached 0.6, and a lower target of 0.2 does not pull it back.
        Assert.Equal(0.6f, bar.value);
        loading.SetNormalProgress(0.2f);
        Host.Run(() => false, 0.1);
        Assert.Equal(0.6f, bar.value);

        loading.SetProgressTips("tip");
        Assert.Equal("tip", loading.transform.Find("Loading/LoadingStateLabel").GetComponent<UILabel>().text);

        // The background changes without any call, and not before about 3 seconds have passed
        // since the screen opened.
        Sandbox.Until(() => background.mainTexture.name != first, 5);
        Assert.True(watch.Elapsed.TotalSeconds >= 2.9, watch.Elapsed.ToString());

        // A background that fails to load leaves the shown one in place.
        Texture shown = background.mainTexture;
        string[] images = Directory.GetFiles(Path.Combine(Sandbox.Data, "Android/UITexture/loading"));
        foreach (string image in images) File.Move(image, image + ".away");
        loading.Load();
        Host.Run(() => false, 0.5);
        Assert.True(shown != null && background.mainTexture == shown);

        // One that ends after the screen is destroyed is given back.
        foreach (string image in images) File.Move(image + ".away", image);
        // The screen is destroyed before its Load starts. Loading both backgrounds as singletons
        // and recycling each once must then destroy them, so the destroyed screen's load keeps no
        // hold on them.
        GameObject.Destroy(loading.gameObject);
        Host.Frame();
        loading.Load();
        XExtLoadResult bg1 = XExtLoader.Inst.Load("UITexture/loading/loading_bg1.lost", XExtType.eExtType_Singleton);
        XExtLoadResult bg2 = XExtLoader.Inst.Load("UITexture/loading/loading_bg2.lost", XExtType.eExtType_Singleton);
        Host.Run(() => false, 0.5);
        Texture texture1 = (Texture)bg1.mResult, texture2 = (Texture)bg2.mResult;
        XExtLoader.Inst.Recycle(bg1);
        XExtLoader.Inst.Recycle(bg2);
        Assert.True(texture1 == null && texture2 == null);
    }

    [Fact]
    public void LogoFadesInIdlesShowsItsLabelAndFadesOut()
    {
        Sandbox.Run(Support.Persistent(Support.ClosedPort()), RunLogo);
    }

    static void RunLogo()
    {
        WaitForRetryPanel();
        XExtLogo logo = XLauncher.Inst.mExtLogo;
        // FadeIn and Idle are flags that stay set once reached, so FadeIn is still set while the
        // logo idles.
        Sandbox.Until(() => logo.GetFlag(XExtLogo.XExtLogoState.eState_Idle));
        Assert.True(logo.mIsReady && logo.GetFlag(XExtLogo.XExtLogoState.eState_FadeIn));
        Assert.False(logo.GetFlag(XExtLogo.XExtLogoState.eState_FadeOut));
        Assert.Equal("loading_1", logo.GetComponent<UITexture>().mainTexture.name);

        UILabel label = logo.transform.Find("Container/Label").GetComponent<UILabel>();
        Assert.True(label.gameObject.activeSelf);
        // The label shows the XExtUpdatePanel_6 text in the shared yuehei font.
        Assert.Equal(Sandbox.Text("XExtUpdatePanel_6"), label.text);
        Assert.Same(XExtUIManager.Inst.GetFontRef("yuehei").mFont, label.trueTypeFont);
        Assert.Equal("loading_circle1", label.transform.Find("Cycle").GetComponent<UITexture>().mainTexture.name);
        logo.HideLabel();
        Assert.False(label.gameObject.activeSelf);

        logo.SetFadeOut();
        // SetFadeOut must raise the FadeOut flag within the limit of 2.
        Sandbox.Until(() => logo.GetFlag(XExtLogo.XExtLogoState.eState_FadeOut), 2);
    }

    [Fact]
    public void ScreenMaskBarsFollowTheScreenAndTurnBlackWithoutATexture()
    {
        Sandbox.Run(Support.Persistent(Support.ClosedPort()), MaskWithTexture);
        string persistent = Support.Persistent(Support.ClosedPort());
        // ScreenMask.txt names the bar texture; pointing it at a file that does not exist must
        // turn the bars black.
        File.WriteAllText(Path.Combine(persistent, "ScreenMask.txt"), "UITexture/background/missing.lost");
        Sandbox.Run(persistent, MaskWithoutTexture);
    }

    static Renderer Bars()
    {
        WaitForRetryPanel();
        XScreenMask mask = XLauncher.Inst.mScreenMask;
        Assert.Equal(0.9, mask.GetComponent<Camera>().orthographicSize, 4);
        Vector3[] up = mask.mUpMaskTexture.GetComponent<MeshFilter>().mesh.vertices;
        // The top bar spans x -1.6 to 1.6 and y 1.0 to 1.4, and the bottom bar's first vertex sits
        // at y -1.4.
        Assert.Equal(-1.6, up[0].x, 4);
        Assert.Equal(1.0, up[0].y, 4);
        Assert.Equal(1.4, up[2].y, 4);
        Assert.Equal(1.6, up[2].x, 4);
        Assert.Equal(-1.4, mask.mDownMaskTexture.GetComponent<MeshFilter>().mesh.vertices[0].y, 4);
        return mask.mUpMaskTexture.renderer;
    }

    static void MaskWithTexture()
    {
        Renderer bar = Bars();
        Assert.Equal("heibian", bar.material.mainTexture.name);
        // With the texture found, the bar material is tinted white.
        Assert.Equal(Color.white, bar.material.color);
    }

    static void MaskWithoutTexture()
    {
        Renderer bar = Bars();
        Assert.Null(bar.material.mainTexture);
        Assert.Equal(Color.black, bar.material.color);
    }
}
