// Stand-in for the cross-promo SDK core (an ad service): keeps interstitial images in its cache (in
// memory and in a folder of persistentDataPath, so a later start still has them) and shows an
// interstitial.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class GPCDisplayer : MonoBehaviour
{
    private readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
    private GameObject shown;
    private RawImage image;
    private Texture2D portrait;
    private Texture2D landscape;

    internal bool IsShowing
    {
        get { return shown != null; }
    }

    private static string CachePath(string key)
    {
        string folder = Path.Combine(Application.persistentDataPath, "gpc_cache");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, key);
    }

    public void PutInCache(string key, Texture2D texture)
    {
        cache[key] = texture;
        File.WriteAllBytes(CachePath(key), texture.EncodeToPNG());
        GPCLogs.Log("GPCDisplayer : " + key + " cached", GPCLogs.LogLevel.ALL_EVENTS);
    }

    internal Texture2D GetCached(string key)
    {
        Texture2D texture;
        if (key == null)
        {
            return null;
        }
        if (cache.TryGetValue(key, out texture))
        {
            return texture;
        }
        if (!File.Exists(CachePath(key)))
        {
            return null;
        }
        texture = new Texture2D(2, 2);
        texture.LoadImage(File.ReadAllBytes(CachePath(key)));
        cache[key] = texture;
        return texture;
    }

    // The interstitial: a full-screen RawImage that is the store link, with a close button on it.
    internal void Show(Texture2D portraitImage, Texture2D landscapeImage, Action onClick, Action onClose)
    {
        portrait = portraitImage;
        landscape = landscapeImage;
        shown = new GameObject("GPCInterstitial", typeof(RectTransform));
        shown.transform.SetParent(transform, false);
        image = shown.AddComponent<RawImage>();
        shown.AddComponent<Button>().onClick.AddListener(() =>
        {
            Hide();
            onClick();
        });
        GameObject close = new GameObject("Close", typeof(RectTransform));
        close.transform.SetParent(shown.transform, false);
        close.AddComponent<Button>().onClick.AddListener(() =>
        {
            Hide();
            onClose();
        });
        shown.AddComponent<GPCOrientation>().Init(PickImage);
        PickImage();
    }

    // Portrait image on a portrait screen, landscape on a landscape one, else whichever there is.
    private void PickImage()
    {
        bool wide = Screen.orientation == ScreenOrientation.LandscapeLeft || Screen.orientation == ScreenOrientation.LandscapeRight;
        bool useLandscape = landscape != null && (wide || portrait == null);
        image.texture = useLandscape ? landscape : portrait;
        GPCLogs.Log("GPCDisplayer : interstitial shows its " + (useLandscape ? "landscape" : "portrait") + " image (" + Screen.orientation + ")", GPCLogs.LogLevel.SOME_EVENTS);
    }

    private void Hide()
    {
        if (shown != null)
        {
            Destroy(shown);
        }
        shown = null;
        image = null;
    }
}
