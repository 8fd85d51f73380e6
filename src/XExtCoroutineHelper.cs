/*
 * Runs coroutines for plain classes on one shared behaviour attached to a GameObject named
 * XCoroutineHelper, which is created on first use if it does not exist.
 */
using System.Collections;
using UnityEngine;

public class XExtCoroutineHelper 
{
    static MonoBehaviour mCo = null;

	public static MonoBehaviour Co
	{
		get
		{
			if (mCo == null)
			{
				GameObject go = GameObject.Find("XCoroutineHelper");
				if (go == null)
				{
					go = new GameObject("XCoroutineHelper");
				}

				mCo = go.AddComponent<XExtCoroutineBehaviour>();
			}
			return mCo;
		}
	}

    public static Coroutine StartCoroutine(IEnumerator co)
    {
        return Co.StartCoroutine(co);
    }

    public static void StopCoroutine(IEnumerator co)
    {
        Co.StopCoroutine(co);
    }
}
