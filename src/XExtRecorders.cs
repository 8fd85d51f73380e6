using System;
using UnityEngine;

/// <summary>
/// Kinds of recorded shader properties, in the order of the engine's shader property types.
/// </summary>
public enum XShaderPropertyType
{
    XType_Color,
    XType_Vector,
    XType_Float,
    XType_RangeFloat,
    XType_Tex,
}

/// <summary>
/// One recorded material property; mTexture is the path of the texture bundle to load.
/// </summary>
[Serializable]
public class XMaterialPropertyHolder
{
    public XShaderPropertyType mPropertyType;
    public string mPropertyName;
    public Color mColor;
    public float mFloat;
    public Vector4 mVector;
    public Matrix4x4 mMatrix;
    public Vector2 mTextureOffset;
    public Vector2 mTextureScale = Vector2.one;
    public string mTexture;
}

/// <summary>
/// Records a material of a bundled object by shader name and properties, so the loader can rebuild it.
/// </summary>
public class XMaterialPropertyRecorder : MonoBehaviour
{
    public string mShaderName;
    public XMaterialPropertyHolder[] mPropHolders = new XMaterialPropertyHolder[0];
}

/// <summary>
/// Mesh paths, one per MeshFilter of the object.
/// </summary>
public class XMeshFilterRecorder : MonoBehaviour
{
    public string[] mPathRecord = new string[0];
}

/// <summary>
/// Mesh paths, one per ParticleSystemRenderer of the object.
/// </summary>
public class XParticleMeshRecorder : MonoBehaviour
{
    public string[] mPathRecord = new string[0];
}

/// <summary>
/// The atlas, texture or font name that a widget of a window uses.
/// </summary>
public class XStringRecorder : MonoBehaviour
{
    public string mContent;
}

public class XUIPopupListRecorder : MonoBehaviour
{
    public string mAtlasName;
    public string mFontName;
}

public enum XUIDethLayerType
{
    XUI_BOTTOM_LAYER,
    XUI_NOMAL_LAYER,
    XUI_TOP_LAYER,
    XUI_FIGHT1_LAYER,
    XUI_FIGHT2_LAYER,
    XUI_FIGHT3_LAYER,
    XUI_FIGHT4_LAYER,
    XUI_FIGHT5_LAYER,
    XUI_FIGHT6_LAYER,
    XUI_FIGHT7_LAYER,
    XUI_FIGHT8_LAYER,
    XUI_FIGHT9_LAYER,
    XUI_FIGHT10_LAYER,
    XUI_LOADING_LAYER,
}
