/*
 * Runs the engine's loader and UI manager inside the launcher, with a local test server answering
 * its requests. The first test writes three .lost descriptions into the persistent folder: a
 * texture, an atlas whose material recorder points at that texture, and a copy of the atlas
 * pointing at a file that is never written. A job run in the sandbox then loads them. The second
 * test waits for the launcher's update panel and checks where the UI manager placed it and which
 * preloaded atlas and font it received.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The loader and the UI manager as the launcher runs them.</summary>
public class EngineJobTests
{
    [Fact]
    public void WordyLoadRestoresTheAtlasTextureAndFreesItWithTheLastRecycle()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            Directory.CreateDirectory(Path.Combine(persistent, "test"));
            File.WriteAllText(Path.Combine(persistent, "test/tex.lost"), "{\"type\":\"Texture2D\",\"name\":\"test_tex\"}");
            File.WriteAllText(Path.Combine(persistent, "test/atlas.lost"), "{\"type\":\"GameObject\",\"name\":\"atlas\",\"components\":[{\"type\":\"UIAtlas\"}," +
                "{\"type\":\"XMaterialPropertyRecorder\",\"mShaderName\":\"Unlit\",\"mPropHolders\":[{\"mPropertyType\":\"XType_Tex\",\"mPropertyName\":\"_MainTex\",\"mTexture\":\"test/tex.lost\"}]}]}");
            // The bare copy changes only the texture path, so it loads the same atlas with a
            // texture reference that has no file behind it.
            File.WriteAllText(Path.Combine(persistent, "test/bare.lost"), File.ReadAllText(Path.Combine(persistent, "test/atlas.lost")).Replace("test/tex.lost", "test/missing.lost"));
            Sandbox.Run(persistent, LoadTwiceAndRecycle);
        }
    }

    static void LoadTwiceAndRecycle()
    {
        // Each job waits until the launcher has set mLostPath before it makes its first call to
        // the loader.
        Sandbox.Until(() => XLauncher.Inst.mLostPath != null);
        XExtLoadResult first = XExtLoader.Inst.Load("test/atlas.lost", XExtType.eExtType_Wordy);
        XExtLoadResult second = XExtLoader.Inst.Load("test/atlas.lost", XExtType.eExtType_Wordy);
        Sandbox.Until(() => first.mFinished && second.mFinished);

        Material material = ((GameObject)first.mResult).GetComponent<UIAtlas>().spriteMaterial;
        Texture texture = material.GetTexture("_MainTex");
        Assert.Equal("test_tex", texture.name);
        // Two Wordy loads of one file give two separate GameObjects, yet both share one material
        // and so one texture.
        Assert.NotSame(first.mResult, second.mResult);
        Assert.Same(material, ((GameObject)second.mResult).GetComponent<UIAtlas>().spriteMaterial);

        // The texture outlives the first Recycle and is destroyed by the second, so it is held
        // once per load: two loads here, freed when none remain. Unity's == on a destroyed object
        // is true.
        XExtLoader.Inst.Recycle(first);
        Assert.True(texture != null);
        XExtLoader.Inst.Recycle(second);
        Assert.True(texture == null);
        Assert.Null(second.mResult);

        XExtLoadResult bare = XExtLoader.Inst.Load("test/bare.lost", XExtType.eExtType_Wordy);
        Sandbox.Until(() => bare.mFinished);
        // A texture file that does not exist still lets the load finish; the material simply has
        // no _MainTex.
        Assert.Null(((GameObject)bare.mResult).GetComponent<UIAtlas>().spriteMaterial.GetTexture("_MainTex"));
    }

    [Fact]
    public void WindowGetsThePreloadedAtlasAndFontAndStaysHiddenUnderItsSide()
    {
        using (TestServer server = new TestServer())
        {
            Sandbox.Run(Support.Persistent(server.Port), LoadUpdatePanel);
        }
    }

    static void LoadUpdatePanel()
    {
        // The state is checked for null before its mUI, so the wait does not throw while the panel
        // state is still unset.
        Sandbox.Until(() => XLauncher.Inst.mExtUpdatePanelState != null && XLauncher.Inst.mExtUpdatePanelState.mUI != null);
        XExtUIManager manager = XExtUIManager.Inst;
        GameObject window = XLauncher.Inst.mExtUpdatePanelState.mUI;

        // The window is loaded but left inactive, parented under PanelRoot/Center and placed at z
        // -10.
        Assert.False(window.activeSelf);
        Assert.Same(GameObject.Find("UIRoot").transform.Find("PanelRoot/Center"), window.transform.parent);
        Assert.Equal(-10f, window.transform.localPosition.z);
        UIAtlas atlas = window.transform.Find("Msg/OkBtn").GetComponent<UISprite>().atlas;
        // GetAtlas takes the file name with its .lost extension, and the button holds that same
        // preloaded instance.
        Assert.Same(manager.GetAtlas("common.lost"), atlas);
        Assert.Equal("common_tex", atlas.spriteMaterial.GetTexture("_MainTex").name);
        Assert.Same(manager.GetFontRef("yuehei").mFont, window.transform.Find("Msg/content").GetComponent<UILabel>().trueTypeFont);
    }
}
