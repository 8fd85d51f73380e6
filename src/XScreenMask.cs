/*
 * Covers the screen outside a vertically centered content band with two textured quads, one above
 * and one below it. LoadScreenMaskTexture starts a coroutine that reads a bundle path from a text
 * resource, loads the texture from that bundle and then sets mLoadFinished. Start and every
 * FixedUpdate wait until a camera exists and loading has finished. After that, they reset the
 * orthographic size and rebuild both quad meshes, but only when the screen size has changed. If
 * loading failed, the quads are drawn plain black with no texture.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class XScreenMask : MonoBehaviour 
{
    public GameObject mUpMaskTexture;

    public GameObject mDownMaskTexture;

    /// <summary>
    /// Height of each mask quad as a fraction of screen width: a quad spans Screen.width * this
    /// value pixels outward from the band edge.
    /// </summary>
    public float mTextureAspectRatio;

    /// <summary>
    /// Screen size the meshes were last built for. It starts at zero, so the first setup always
    /// rebuilds.
    /// </summary>
    Vector2 mScreenSize = Vector2.zero;
    /// <summary>
    /// Band height divided by screen width, so the band is 1.6 times as wide as it is tall.
    /// </summary>
    float mAspectRatio = 1.0f / 1.6f;
    Camera mAttachCamera;

    Texture mLoadScreenMaskTexture;
    bool mLoadFinished = false;

    public void LoadScreenMaskTexture()
    {
        mLoadFinished = false;
        XExtCoroutineHelper.StartCoroutine(CoLoadMaskTexture());
    }

    public bool IsLoadFinished()
    {
        return mLoadFinished;
    }
    
    IEnumerator CoLoadMaskTexture()
    {
        // The text resource holds the path of the mask bundle. If it cannot be read, the default
        // path below is kept.
        var wwwScreenMaskPath = XLauncher.Inst.mLostPath.GetResourcesPath("ScreenMask.txt");
		WWW www = new WWW(wwwScreenMaskPath);
		yield return www;

        //default
        var maskTexturePath = "UITexture/background/heibian.lost";

        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.LogError(www.error);
        }
        else
        {
            maskTexturePath = www.text;
        }
        www.Dispose();

		var wwwTexturePath = XLauncher.Inst.mLostPath.GetResourcesPath(maskTexturePath);
        WWW wwwTexture = new WWW(wwwTexturePath);
        yield return wwwTexture;

		AssetBundle bundle = null;

        if (!string.IsNullOrEmpty(wwwTexture.error))
        {
            Debug.LogError(wwwTexture.error);
        }
        else
        {
            bundle = wwwTexture.assetBundle;
            mLoadScreenMaskTexture = (Texture)bundle.mainAsset;
        }
        
        // This is set even when either download failed, so the masks still get built, with a null
        // texture.
        mLoadFinished = true;

		if (bundle != null)
        {
            // Unload(false) frees the bundle but leaves the already loaded texture usable.
            bundle.Unload(false);
        }

        wwwTexture.Dispose();
    }
   
    public void SetActive(bool active)
    {
        mUpMaskTexture.gameObject.SetActive(active);
        mDownMaskTexture.gameObject.SetActive(active);
    }

    void Start()
    {
        // Runs the setup once right away, so the masks can appear before the first physics tick.
        FixedUpdate();
    }

    public void FixedUpdate()
    {
        if (mAttachCamera == null) 
        {
            // Uses the Camera component on this GameObject. Without one, setup is skipped on every
            // tick.
            mAttachCamera = camera;
        }

        if (mAttachCamera == null)
        {
            return;
        }

        if (!IsLoadFinished())
        {
            return;
        }

        SetupMaskTexture();
    }

    void SetupMaskTexture()
    {
        if (Screen.height == mScreenSize.y &&
			Screen.width == mScreenSize.x )
        {
            return;
        }

        mScreenSize.x = Screen.width;
        mScreenSize.y = Screen.height;

        // The half view height equals H / W / 0.625, so the half view width stays at 1.6 world
        // units. For example, 1920x1440 gives 1.2 and 1920x1200 gives 1.0.
        float orthographicSize = Screen.height / (float)Screen.width / mAspectRatio;
        mAttachCamera.orthographicSize = orthographicSize;

        SetupUpTexture();
        SetupDownTexture();
    }

    void SetupUpTexture()
    {
        Rect rect = GetAdaptionRect();
        Transform trans = mUpMaskTexture.transform;
        trans.position = Vector3.zero;

        Vector3[] vertices = new Vector3[4];
        // The quad runs from the band's top edge upward by Screen.width * mTextureAspectRatio
        // pixels. A z of 1.0 places the corners one unit in front of the camera.
        Vector3 point = new Vector3(0.0f, rect.yMax * Screen.height, 1.0f);
        vertices[0] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

		point = new Vector3(0.0f, rect.yMax * Screen.height + Screen.width * mTextureAspectRatio, 1.0f);
        vertices[1] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point); 

		point = new Vector3(Screen.width, rect.yMax * Screen.height + Screen.width * mTextureAspectRatio, 1.0f);
        vertices[2] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

		point = new Vector3(Screen.width, rect.yMax * Screen.height , 1.0f);
        vertices[3] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

        MeshFilter filter = mUpMaskTexture.GetComponent<MeshFilter>();

        Mesh mesh = filter.mesh;
        mesh.vertices = vertices;
        mesh.triangles = new int[6] { 0, 1, 2, 0, 2, 3 };

        // The corners map upright, so the texture's v = 0 edge lies on the band edge.
        Vector2[] uvs = new Vector2[4];
        uvs[0] = Vector2.zero;
        uvs[1] = Vector2.up;
        uvs[2] = Vector2.up + Vector2.right;
        uvs[3] = Vector2.right;
        mesh.uv = uvs;

        Renderer renderer = mUpMaskTexture.renderer;
        renderer.material.mainTexture = mLoadScreenMaskTexture;
        // Without a texture the material turns black, so the bars still hide the area.
        renderer.material.color = mLoadScreenMaskTexture != null ? Color.white : Color.black;        
    }

    void SetupDownTexture()
    {
        Rect rect = GetAdaptionRect();
        Transform trans = mDownMaskTexture.transform;
        trans.position = Vector3.zero;

        Vector3[] vertices = new Vector3[4];
		// Mirrors the upper quad: it extends downward from the band's bottom edge by the same
		// pixel height.
		Vector3 point = new Vector3(0.0f, rect.yMin * Screen.height - Screen.width * mTextureAspectRatio, 1.0f);
        vertices[0] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

		point = new Vector3(0.0f, rect.yMin * Screen.height, 1.0f);
        vertices[1] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point); 

		point = new Vector3(Screen.width, rect.yMin * Screen.height, 1.0f);
        vertices[2] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

		point = new Vector3(Screen.width, rect.yMin * Screen.height - Screen.width * mTextureAspectRatio, 1.0f);
        vertices[3] = trans.worldToLocalMatrix * mAttachCamera.ScreenToWorldPoint(point);

        MeshFilter filter = mDownMaskTexture.GetComponent<MeshFilter>();
        Mesh mesh = filter.mesh;
        mesh.vertices = vertices;
        mesh.triangles = new int[6] { 0, 1, 2, 0, 2, 3 };

        Vector2[] uvs = new Vector2[4];
        // V is flipped so this texture's v = 0 edge also touches the band, mirroring the upper
        // mask.
        uvs[0] = Vector2.up;
        uvs[1] = Vector2.zero;
        uvs[2] = Vector2.right;
        uvs[3] = Vector2.up + Vector2.right;
        mesh.uv = uvs;

        Renderer renderer = mDownMaskTexture.renderer;
        renderer.material.mainTexture = mLoadScreenMaskTexture;
        renderer.material.color = mLoadScreenMaskTexture != null ? Color.white : Color.black;    
    }

    Rect GetAdaptionRect()
    {
        // Gives the band height as a fraction of screen height, with the band centered vertically.
        // For 1920x1440 the fraction is 0.625 * 1.333 = 0.833 and the origin is 0.083. On screens
        // wider than 16:10 the fraction exceeds 1 and the origin goes negative, so both quads lie
        // off screen.
        float apsectRatio = mAspectRatio * Screen.width / Screen.height;
        float origin = (1.0f - apsectRatio) * 0.5f;
		return new Rect(0.0f, origin, 1.0f, apsectRatio);
    }
}
