/*
 * Owns the cross-promo manager on the same GameObject and serves square-video placements to
 * GPCVideoWidget instances. Awake initializes the manager with a GPCListener; when the SDK is
 * ready the listener calls CreatePlacements, which registers the placements and sets IsLoaded.
 * Widgets then request by placement name, and matching infos go to the widget's Setup.
 */
using UnityEngine;
using System.Collections.Generic;

public class GPCrossPromo : MonoBehaviour {
	// The CrossPromo
	GPCManager crosspromo;

	// Our square video placements
	List<GPCPlacement> mySquareVideoPlacements;
	
	bool _sdkReady = false;
	
	public bool IsLoaded => _sdkReady;
 
	void Awake () {
		crosspromo = GetComponent<GPCManager>();

		mySquareVideoPlacements = new List<GPCPlacement>();
		
		GPCLogs.SetLevel(GPCLogs.LogLevel.SOME_EVENTS);
		
		// Initialisation of the crosspromo
		GPCListener myListener = new GPCListener(this);
		crosspromo.Init(myListener);
	}

	/// Create all your crosspromo's placements here
	public void CreatePlacements() {
		string[] squarePlacements = new string[] {"homescreen_square"};
		for(int i = 0 ; i < squarePlacements.Length ; i++) {
			string plac = squarePlacements[i];

			GPCPlacement p = crosspromo.CreateSquareVideoPlacement(plac);
			if(p != null) {
				mySquareVideoPlacements.Add(p);
			}
		}
		_sdkReady = true;
	}
	public void RequestSquareVideo(GPCVideoWidget videoWidget) {
		// Requests arriving before CreatePlacements are dropped; widgets poll IsLoaded and retry.
		if (!_sdkReady) return;
		for(int i = 0 ; i < mySquareVideoPlacements.Count ; ++i) {
			if(mySquareVideoPlacements[i].GetName().Equals(videoWidget.Placement)) {
				ShowSquareVideo(videoWidget,mySquareVideoPlacements[i]);
				return;
			}
		}
	}
 
	// Ask new square video informations and show it
	private void ShowSquareVideo(GPCVideoWidget videoWidget,GPCPlacement squarePlacement) {
		// Skips fetching infos for a widget that is hidden in the hierarchy.
		if (!videoWidget.gameObject.activeInHierarchy) return;
		GPCPlacement.SquareInfos squareInfos = crosspromo.GetSquareVideoInfos(squarePlacement);
 
		if(squareInfos == null) {
			return;
		}
		videoWidget.Setup(squareInfos);
	}
}
