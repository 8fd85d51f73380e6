/*
 * MonoBehaviour holding serialized arrays of Unity objects and string keys.
 */
using UnityEngine;

public class XExtResList : MonoBehaviour
{
    public Object[] mContents;
    public string[] mKeys;
}
