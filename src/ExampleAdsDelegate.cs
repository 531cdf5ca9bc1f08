/*
 * Receives the cross-promo manager's callbacks for the example scene: when the SDK reports ready
 * it makes the ExampleAppScript create its placements, and every placement or ad event is only
 * written to the Unity log.
 */
using UnityEngine;

public class ExampleAdsDelegate : GPCManager.GPCDelegate {
	private ExampleAppScript appRef;

	// Delegate constructor
	public ExampleAdsDelegate(ExampleAppScript app) {
		this.appRef = app;
	}

	/// <summary>
	/// Fills the script's placement lists; its click handlers match by name against those lists and
	/// find nothing before this runs.
	/// </summary>
	public void SdkReady() {
		this.appRef.CreatePlacements();
	}

	public void PlacementReady(GPCPlacement readyPlacement) {
		Debug.Log("Placement " + readyPlacement.GetName() + " is ready");
	}

	public void WillShowAd(GPCPlacement placement) {
		Debug.Log("Ad " + placement.GetName() + " will be displayed");
	}

	public void DidShowAd(GPCPlacement placement) {
		Debug.Log("Ad " + placement.GetName() + " is displayed");
	}
	
	public void DidClickOnAd(GPCPlacement placement) {
		Debug.Log("User clicked on ad " + placement.GetName());
	}
	
	public void DidCloseAd(GPCPlacement placement) {
		Debug.Log("User cancelled ad " + placement.GetName());
	}
}
