using UnityEngine;

public partial class XExtUIManager {
	/// <summary>
	/// Finds the scene's UI root, its UI camera and the anchor sides under PanelRoot, which
	/// windows hang under by the AnchorSide of ui_setting.
	/// </summary>
	void AttachUIRoot() {
		mUIRoot = GameObject.Find("UIRoot").transform;
		mUICamera = mUIRoot.GetComponentInChildren<UICamera>();
		foreach (Transform side in mUIRoot.Find("PanelRoot")) {
			mAnchorSide[side.name] = side;
		}
	}
}
