/*
 * Shows one square cross-promo video for the placement named in Placement whenever the widget is
 * enabled. On enable it hides its visuals and polls GPCrossPromo until it is loaded; the promo
 * then calls Setup, which fills the texts, logs a show event and starts a coroutine that prepares
 * and loops the video. Disabling stops playback and cancels any pending retry, and a click logs an
 * event and hands the last shown infos to the manager.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;

public class GPCVideoWidget : MonoBehaviour
{
    public string Placement;
    public GameObject Container;
 
    public Text squareTitle;
    public Text squareAppName;
    public Text squareButton;
    public VideoPlayer squareVideo;
    public GameObject squareVideoObject;
    public GameObject squareExclamation;
 
    public GPCManager crosspromoManager;
    public GPCrossPromo crosspromo;
    /// <summary>
    /// Pending retry call, kept so OnDisable can kill it and a disabled widget stops polling.
    /// </summary>
    private Tween _tryRequestTween = null;
    
    private GPCPlacement.SquareInfos _currentVideoInfos;

    private void OnDisable()
    {
        squareVideo.Stop();
        Container.gameObject.SetActive(false);
        squareVideoObject.SetActive(false);
        
        if (_tryRequestTween != null) {
            _tryRequestTween.Kill();
            _tryRequestTween = null;
        }
    }

    private void OnEnable()
    {
        Container.gameObject.SetActive(false);
        squareVideoObject.SetActive(false);
        TryRequestVideo();
    }

    /// <summary>
    /// When the promo is not loaded yet, reschedules itself after 0.5 seconds through DOTween's
    /// DelayedCall; the true argument makes the delay ignore Unity's time scale, so retries
    /// continue while the game is paused.
    /// </summary>
    void TryRequestVideo() {
        if (crosspromo.IsLoaded) crosspromo.RequestSquareVideo(this);
        else {
            _tryRequestTween = DOVirtual.DelayedCall(0.5f, TryRequestVideo, true);
        }
    }

    IEnumerator PlayVideo(GPCPlacement.SquareInfos squareInfos) {
        RawImage image = squareVideo.GetComponent<RawImage>();
        AudioSource audioSource = squareVideo.GetComponent<AudioSource>();
        squareVideo.EnableAudioTrack(0, true);
        squareVideo.SetTargetAudioSource(0, audioSource);
        
        squareVideo.url = squareInfos.video_url;
        squareVideoObject.SetActive(true);
        // The video object is shown fully transparent while preparing, so no old frame appears
        // before the new video is ready.
        image.color = new Color(1f,1f,1f,0f);
        squareVideo.Prepare();
 
        while (squareVideo != null && !squareVideo.isPrepared) {
            yield return null;
        }
        // Stops if the player was destroyed or the widget was disabled while preparing, so nothing
        // plays on a hidden widget.
        if (squareVideo == null || !gameObject.activeInHierarchy) yield break;
        Container.gameObject.SetActive(true);
        image.texture = squareVideo.texture;
        image.color = Color.white;
        squareVideo.isLooping = true;
 
        // Start video
        squareVideo.Play();
        audioSource.Play();
    }
    
    internal void Setup(GPCPlacement.SquareInfos squareInfos) {
        if (!gameObject.activeInHierarchy) return;
        if (squareTitle != null) squareTitle.text = squareInfos.title;
        if (squareAppName != null) squareAppName.text = squareInfos.app_name;
        if (squareButton != null) squareButton.text = squareInfos.button;
        
        _currentVideoInfos = squareInfos;
        
        GameScript.LogAppEvent("ShowXPromo", "XPromo", dimensions: new Dictionary<string, object> { { "app",squareInfos.app_name } });

        StartCoroutine(PlayVideo(squareInfos));
    }

    public void OnClick() {
        GameScript.LogAppEvent("ClickXPromo", "XPromo", dimensions: new Dictionary<string, object> { { "app",_currentVideoInfos.app_name } });
        crosspromoManager.HandleVideoClick(_currentVideoInfos);
    }
}
