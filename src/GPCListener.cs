/*
 * Forwards the cross-promo manager's callbacks to a GPCrossPromo: once the SDK reports ready, the
 * promo creates its placements and marks itself loaded, while the other events only log the
 * placement name.
 */
using UnityEngine;

public class GPCListener : GPCManager.GPCDelegate {
	private GPCrossPromo appRef;

	// Delegate constructor
	public GPCListener(GPCrossPromo app) {
		this.appRef = app;
	}

	/// <summary>
	/// Until this runs, GPCrossPromo.IsLoaded stays false and widgets keep retrying.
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
