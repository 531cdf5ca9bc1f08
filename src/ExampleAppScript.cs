using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Example screen that creates native, fullscreen and square video placements and shows each kind
/// when its button names a placement.
/// </summary>
public class ExampleAppScript : MonoBehaviour {
	// The CrossPromo
	public GPCManager crosspromo;

	// Your crosspromo delegate
	ExampleAdsDelegate myDelegate = null;
	
	// Our native placements
	List<GPCPlacement> myNativePlacements;
	// Our fullscreen placements
	List<GPCPlacement> myFullscreenPlacements;
	// Our square video placements
	List<GPCPlacement> mySquareVideoPlacements;
	
	// Icon of native app
	public Image nativeIcon;
	// Title of native app
	public Text nativeTitle;
	// Description of native app
	public Text nativeDescription;
	// Icon of native app
	public Image leftNativeIcon;
	// Title of native app
	public Text leftNativeTitle;
	
	public Image centerNativeIcon;
	// Title of native app
	public Text centerNativeTitle;
	
	public Image rightNativeIcon;
	// Title of native app
	public Text rightNativeTitle;
	
	// Used for the sequences to change its color when SDK is initialized
	public Image readyIndicator;
	
	// X Promo square fields
	public Button squareGroup;
	public Text squareTitle;
	public Text squareAppName;
	public Text squareButton;
	public VideoPlayer squareVideo;
	public GameObject squareExclamation;
	
	/// <summary>
	/// The lists must exist before Init, because the SdkReady callback adds placements to them.
	/// </summary>
	void Awake () {
		myNativePlacements = new List<GPCPlacement>();
		myFullscreenPlacements = new List<GPCPlacement>();
		mySquareVideoPlacements = new List<GPCPlacement>();
		
		GPCLogs.SetLevel(GPCLogs.LogLevel.SOME_EVENTS);
		
		// Initialisation of the crosspromo
		myDelegate = new ExampleAdsDelegate(this);
		crosspromo.Init(myDelegate);
	}

	/*
	 *  CROSSPROMO SPECIFIC FUNCTIONS
	 */

	/// Create all your crosspromo's placements here
	public void CreatePlacements() {
		string[] nativePlacements = new string[] {"homescreen", "endgame"};
		string[] fullscreenPlacements = new string[] {"appstart", "gamestart", "newgame", "gameend"};
		string[] squarePlacements = new string[] {"homescreen_square"};
		// A placement that comes back null is not added, so a click naming it is later ignored.
		for(int i = 0 ; i < nativePlacements.Length ; i++) {
			string plac = nativePlacements[i];

			GPCPlacement p = crosspromo.CreateNativePlacement(plac);
			if(p != null) {
				myNativePlacements.Add(p);
			}
		}
		
		for(int i = 0 ; i < fullscreenPlacements.Length ; i++) {
			string plac = fullscreenPlacements[i];
			GPCPlacement p = crosspromo.CreateFullscreenPlacement(plac);
			if(p != null) {
				myFullscreenPlacements.Add(p);
			}
		}
		for(int i = 0 ; i < squarePlacements.Length ; i++) {
			string plac = squarePlacements[i];

			GPCPlacement p = crosspromo.CreateSquareVideoPlacement(plac);
			if(p != null) {
				mySquareVideoPlacements.Add(p);
			}
		}
		
		// Change display of indicator to notify that SDK is loaded
		readyIndicator.color = new Color(0, 1, 0);
	}
	
	// Called when user clicks fullscreen button
	public void onFullscreenClick(string placementName) {
		// The first placement with a matching name wins; an unknown name does nothing.
		for(int i = 0 ; i < myFullscreenPlacements.Count ; ++i) {
			if(myFullscreenPlacements[i].GetName().Equals(placementName)) {
				crosspromo.ShowInterstitial(myFullscreenPlacements[i]);
				return;
			}
		}
	}
	
	// Called when user clicks native button
	public void onNativeClick(string placementName) {
		for(int i = 0 ; i < myNativePlacements.Count ; ++i) {
			if(myNativePlacements[i].GetName().Equals(placementName)) {
				ShowNativeBanner(myNativePlacements[i]);
				return;
			}
		}
		return;
	}
	
	// Ask new native app informations and show it
	private void ShowNativeBanner(GPCPlacement nativePlacement) {
		// Request native infos
		crosspromo.GetNativeInfos(nativePlacement, 1,
			delegate(GPCPlacement askedPlacement, List<GPCPlacement.AppInfos> appInfos) {
				// Old listeners are removed first so repeated requests don't stack handlers and
				// report one tap as several clicks.
				nativeIcon.GetComponent<Button>().onClick.RemoveAllListeners();
				nativeIcon.GetComponent<Button>().onClick.AddListener(delegate(){
					// The lambda captures this callback's list, so a tap reports the app currently
					// shown.
					crosspromo.HandleNativeClick(appInfos[0]);
				});
				// The callback reads entry 0, so it expects at least one app in the reply.
				nativeIcon.sprite = appInfos[0].icon;
				nativeTitle.text = appInfos[0].title;
				nativeDescription.text = appInfos[0].description;
			}
		);
	}
	
	// Ask new native app informations and show it
	public void onMultipleNativeClick(string placementName) {
		int nativeCount = 3;
		for(int i = 0 ; i < myNativePlacements.Count ; ++i) {
			if(myNativePlacements[i].GetName().Equals(placementName)) {
				ShowNativeBanners(myNativePlacements[i], nativeCount);
				return;
			}
		}
	}
	
	// Ask new native app informations and show it
	private void ShowNativeBanners(GPCPlacement nativePlacement,int nativeCount) {
		// Request native infos
		crosspromo.GetNativeInfos(nativePlacement, nativeCount,
			delegate(GPCPlacement askedPlacement,List<GPCPlacement.AppInfos> appInfos) {
				leftNativeIcon.sprite = appInfos[0].icon;
				leftNativeTitle.text = appInfos[0].title;
				leftNativeIcon.GetComponent<Button>().onClick.RemoveAllListeners();
				leftNativeIcon.GetComponent<Button>().onClick.AddListener(delegate(){
					crosspromo.HandleNativeClick(appInfos[0]);
				});
				
				// With fewer than three apps, the unused slots keep whatever they showed before.
				if(appInfos.Count >= 2) {
					centerNativeIcon.sprite = appInfos[1].icon;
					centerNativeTitle.text = appInfos[1].title;
					centerNativeIcon.GetComponent<Button>().onClick.RemoveAllListeners();
					centerNativeIcon.GetComponent<Button>().onClick.AddListener(delegate(){
						crosspromo.HandleNativeClick(appInfos[1]);
					});
				}
				
				if(appInfos.Count >= 3) {
					rightNativeIcon.sprite = appInfos[2].icon;
					rightNativeTitle.text = appInfos[2].title;
					rightNativeIcon.GetComponent<Button>().onClick.RemoveAllListeners();
					rightNativeIcon.GetComponent<Button>().onClick.AddListener(delegate(){
						crosspromo.HandleNativeClick(appInfos[2]);
					});
				}
			}
		);
	}
	
	public void OnSquareVideoClick(string placementName) {
		for(int i = 0 ; i < mySquareVideoPlacements.Count ; ++i) {
			if(mySquareVideoPlacements[i].GetName().Equals(placementName)) {
				ShowSquareVideo(mySquareVideoPlacements[i]);
				return;
			}
		}
	}

	// Ask new square video informations and show it
	private void ShowSquareVideo(GPCPlacement squarePlacement) {
		GPCPlacement.SquareInfos squareInfos = crosspromo.GetSquareVideoInfos(squarePlacement);

		// With no video infos, the square keeps its previous content.
		if(squareInfos == null) {
			return;
		}
		
		squareTitle.text = squareInfos.title;
		squareAppName.text = squareInfos.app_name;
		squareButton.text = squareInfos.button;
		squareExclamation.SetActive(squareInfos.exclamation);
		squareGroup.onClick.RemoveAllListeners();
		squareGroup.onClick.AddListener(delegate(){
			crosspromo.HandleVideoClick(squareInfos);
		});

		StartCoroutine(PlayVideo(squareInfos));
	}
	
	IEnumerator PlayVideo(GPCPlacement.SquareInfos squareInfos) {
		RawImage image = squareVideo.GetComponent<RawImage>();
		AudioSource audioSource = squareVideo.GetComponent<AudioSource>();
		// Audio track 0 is routed to the AudioSource before Prepare, so the prepared player
		// already uses it.
		squareVideo.EnableAudioTrack(0, true);
		squareVideo.SetTargetAudioSource(0, audioSource);
		
		squareVideo.url = squareInfos.video_url;
		squareVideo.Prepare();

		// Waits a frame at a time until prepared; the null check covers a player destroyed in the
		// meantime.
		while (squareVideo != null && !squareVideo.isPrepared) {
			yield return null;
		}
		if (squareVideo == null) yield break;

		// The texture is taken only after preparation, once the player has produced it.
		image.texture = squareVideo.texture;
		image.color = Color.white;

		// Start video
		squareVideo.Play();
		audioSource.Play();
	}
}
