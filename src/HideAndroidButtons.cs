/*
 * Keeps the Android navigation buttons hidden by calling a static Java helper at startup and again
 * each time the application regains focus.
 */
using UnityEngine;
public class HideAndroidButtons : MonoBehaviour
{
	//see https://developer.android.com/training/system-ui/immersive.html
	private const int SYSTEM_UI_FLAG_IMMERSIVE_STICKY = 4096; // 0x00001000
	private const int SYSTEM_UI_FLAG_HIDE_NAVIGATION = 2; // 0x00000002 
	private const int SYSTEM_UI_FLAG_FULLSCREEN = 4; // 0x00000004
	
	void Start () 
	{
		TurnImmersiveModeOn();
	}
	
	private void OnApplicationFocus(bool focusStatus)
	{
		if (focusStatus) 
		{
			try 
			{
				TurnImmersiveModeOn();
			} 
			catch (System.Exception) 
			{
		    }  
		}
	}
	
	/// <summary>
	/// A new Java class proxy is made for each call and disposed right after; exceptions from the
	/// focus path are swallowed by the caller.
	/// </summary>
	private void TurnImmersiveModeOn()
	{		
		AndroidJavaClass lostHelper = new AndroidJavaClass ("com.vortex.lost.helper.LostHelper");
		lostHelper.CallStatic ("HideAndroidButton");
		lostHelper.Dispose ();
	}
	
	private void OnDestroy()
	{            
	}
}
