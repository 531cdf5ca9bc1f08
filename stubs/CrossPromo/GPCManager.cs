// Stand-in for the cross-promo SDK core (an ad service): fetches the campaigns from the cross-promo server,
// makes placements, loads their files through GPCImageDownloader and reports to the app's GPCDelegate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class GPCManager : MonoBehaviour
{
    public interface GPCDelegate
    {
        void SdkReady();
        void PlacementReady(GPCPlacement readyPlacement);
        void WillShowAd(GPCPlacement placement);
        void DidShowAd(GPCPlacement placement);
        void DidClickOnAd(GPCPlacement placement);
        void DidCloseAd(GPCPlacement placement);
    }

    // One app of the server's campaigns.json; file paths are relative to the server's base URL.
    internal class Campaign
    {
        public string name, title, description, button, store_url, icon, video, portrait, landscape;
        public bool exclamation;
    }

    private class CampaignList
    {
        public List<Campaign> apps;
    }

    // The setting GPC_SERVER_URL (environment variable) overrides this local default.
    private const string DefaultServerURL = "http://127.0.0.1:8642";
    private const float RetryDelay = 3f;

    private GPCDelegate listener;
    private string baseURL;
    private List<Campaign> campaigns;
    private bool fetching;
    private readonly Dictionary<string, GPCPlacement> placements = new Dictionary<string, GPCPlacement>();
    private readonly Dictionary<Campaign, GPCPlacement> iconHolders = new Dictionary<Campaign, GPCPlacement>();
    private readonly int[] nextCampaign = new int[3];
    private GPCImageDownloader downloader;
    private GPCDisplayer displayer;

    public void Init(GPCDelegate sdkDelegate)
    {
        listener = sdkDelegate;
        string setting = Environment.GetEnvironmentVariable("GPC_SERVER_URL");
        baseURL = (string.IsNullOrEmpty(setting) ? DefaultServerURL : setting).TrimEnd('/');
        if (campaigns != null)
        {
            listener.SdkReady();
        }
        else if (!fetching)
        {
            fetching = true;
            StartCoroutine(FetchCampaigns());
        }
    }

    private IEnumerator FetchCampaigns()
    {
        string url = baseURL + "/campaigns.json";
        while (campaigns == null)
        {
            GPCLogs.Log("GPCManager : asking " + url + " for campaigns", GPCLogs.LogLevel.ALL_EVENTS);
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();
                if (string.IsNullOrEmpty(www.error))
                {
                    campaigns = ParseCampaigns(www.downloadHandler.text);
                }
                else
                {
                    GPCLogs.LogError("GPCManager : cross-promo server unreachable at " + url + " (" + www.error + "), retrying in " + RetryDelay + " s");
                }
            }
            if (campaigns == null)
            {
                yield return new WaitForSeconds(RetryDelay);
            }
        }
        fetching = false;
        GPCLogs.Log("GPCManager : SDK ready, " + campaigns.Count + " campaigns", GPCLogs.LogLevel.SOME_EVENTS);
        listener.SdkReady();
    }

    private static List<Campaign> ParseCampaigns(string json)
    {
        try
        {
            CampaignList list = JsonConvert.DeserializeObject<CampaignList>(json);
            List<Campaign> apps = list == null || list.apps == null ? new List<Campaign>() : list.apps.FindAll(c => c != null && !string.IsNullOrEmpty(c.icon));
            if (apps.Count > 0)
            {
                return apps;
            }
            GPCLogs.LogError("GPCManager : the server has no campaigns");
        }
        catch (JsonException e)
        {
            GPCLogs.LogError("GPCManager : bad campaigns.json: " + e.Message);
        }
        return null;
    }

    internal string AbsoluteURL(string relativePath)
    {
        return string.IsNullOrEmpty(relativePath) ? null : baseURL + "/" + relativePath.TrimStart('/');
    }

    public GPCPlacement CreateNativePlacement(string placementName)
    {
        return CreatePlacement(placementName, GPCPlacement.Kind.Native);
    }

    public GPCPlacement CreateFullscreenPlacement(string placementName)
    {
        return CreatePlacement(placementName, GPCPlacement.Kind.Fullscreen);
    }

    public GPCPlacement CreateSquareVideoPlacement(string placementName)
    {
        return CreatePlacement(placementName, GPCPlacement.Kind.SquareVideo);
    }

    private static bool Fits(Campaign c, GPCPlacement.Kind kind)
    {
        switch (kind)
        {
            case GPCPlacement.Kind.Fullscreen: return !string.IsNullOrEmpty(c.portrait) || !string.IsNullOrEmpty(c.landscape);
            case GPCPlacement.Kind.SquareVideo: return !string.IsNullOrEmpty(c.video);
            default: return true;
        }
    }

    private GPCPlacement CreatePlacement(string placementName, GPCPlacement.Kind kind)
    {
        if (campaigns == null)
        {
            GPCLogs.LogWarning("GPCManager : SDK not ready, placement " + placementName + " not created");
            return null;
        }
        if (string.IsNullOrEmpty(placementName) || placements.ContainsKey(placementName))
        {
            GPCLogs.LogWarning("GPCManager : placement name '" + placementName + "' is empty or already used");
            return null;
        }
        List<Campaign> fitting = campaigns.FindAll(c => Fits(c, kind));
        if (fitting.Count == 0)
        {
            GPCLogs.LogWarning("GPCManager : no campaign for a " + kind + " placement");
            return null;
        }
        Campaign campaign = fitting[nextCampaign[(int)kind]++ % fitting.Count];
        GPCPlacement placement = new GPCPlacement(this, placementName, kind, campaign);
        placements[placementName] = placement;
        GPCLogs.Log("GPCManager : placement " + placementName + " (" + kind + ") shows " + campaign.name, GPCLogs.LogLevel.SOME_EVENTS);
        LoadFiles(placement);
        return placement;
    }

    private void LoadFiles(GPCPlacement placement)
    {
        if (downloader == null)
        {
            downloader = GetComponent<GPCImageDownloader>();
            if (downloader == null) downloader = gameObject.AddComponent<GPCImageDownloader>();
        }
        if (displayer == null)
        {
            displayer = GetComponent<GPCDisplayer>();
            if (displayer == null) displayer = gameObject.AddComponent<GPCDisplayer>();
        }
        downloader.LoadResources(placement);
    }

    internal void OnIconReady(GPCPlacement placement)
    {
        if (placement.iconOnly)
        {
            return;
        }
        GPCLogs.Log("GPCManager : placement " + placement.GetName() + " is ready", GPCLogs.LogLevel.SOME_EVENTS);
        if (listener != null) listener.PlacementReady(placement);
    }

    // Native infos: `count` apps (fewer if the server has fewer), starting with the placement's own
    // campaign and moving one app on at each request.
    public void GetNativeInfos(GPCPlacement placement, int count, Action<GPCPlacement, List<GPCPlacement.AppInfos>> callback)
    {
        if (placement == null || placement.kind != GPCPlacement.Kind.Native)
        {
            GPCLogs.LogWarning("GPCManager : GetNativeInfos needs a native placement");
            return;
        }
        int start = campaigns.IndexOf(placement.campaign) + placement.nativeCursor++;
        List<GPCPlacement> sources = new List<GPCPlacement>();
        for (int i = 0; i < Math.Min(count, campaigns.Count); i++)
        {
            Campaign c = campaigns[(start + i) % campaigns.Count];
            sources.Add(c == placement.campaign ? placement : IconSource(c));
        }
        StartCoroutine(SendNativeInfos(placement, sources, callback));
    }

    // Any placement of that app has its icon; else a hidden placement fetches it.
    private GPCPlacement IconSource(Campaign c)
    {
        foreach (GPCPlacement p in placements.Values)
        {
            if (p.campaign == c) return p;
        }
        GPCPlacement holder;
        if (!iconHolders.TryGetValue(c, out holder))
        {
            holder = new GPCPlacement(this, "icon:" + c.name, GPCPlacement.Kind.Native, c, true);
            iconHolders[c] = holder;
            LoadFiles(holder);
        }
        return holder;
    }

    private IEnumerator SendNativeInfos(GPCPlacement placement, List<GPCPlacement> sources, Action<GPCPlacement, List<GPCPlacement.AppInfos>> callback)
    {
        while (sources.Exists(s => s.iconPath == null))
        {
            yield return null;
        }
        List<GPCPlacement.AppInfos> infos = new List<GPCPlacement.AppInfos>();
        foreach (GPCPlacement source in sources)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(source.iconPath));
            infos.Add(new GPCPlacement.AppInfos
            {
                icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)),
                title = source.campaign.title,
                description = source.campaign.description,
                store_url = source.campaign.store_url,
                placement = placement
            });
        }
        GPCLogs.Log("GPCManager : " + infos.Count + " native apps for " + placement.GetName(), GPCLogs.LogLevel.ALL_EVENTS);
        callback(placement, infos);
    }

    public GPCPlacement.SquareInfos GetSquareVideoInfos(GPCPlacement placement)
    {
        if (placement == null || placement.kind != GPCPlacement.Kind.SquareVideo || placement.videoPath == null || !File.Exists(placement.videoPath))
        {
            GPCLogs.Log("GPCManager : no square video ready" + (placement == null ? "" : " for " + placement.GetName()), GPCLogs.LogLevel.SOME_EVENTS);
            return null;
        }
        Campaign c = placement.campaign;
        return new GPCPlacement.SquareInfos
        {
            title = c.title,
            app_name = c.name,
            button = c.button,
            exclamation = c.exclamation,
            video_url = placement.videoPath,
            store_url = c.store_url,
            placement = placement
        };
    }

    public void ShowInterstitial(GPCPlacement placement)
    {
        if (placement == null || placement.kind != GPCPlacement.Kind.Fullscreen)
        {
            GPCLogs.LogWarning("GPCManager : ShowInterstitial needs a fullscreen placement");
            return;
        }
        Texture2D portrait = displayer == null ? null : displayer.GetCached(placement.portraitKey);
        Texture2D landscape = displayer == null ? null : displayer.GetCached(placement.landscapeKey);
        if (portrait == null && landscape == null)
        {
            GPCLogs.LogWarning("GPCManager : interstitial " + placement.GetName() + " has no image yet");
            return;
        }
        if (displayer.IsShowing)
        {
            GPCLogs.LogWarning("GPCManager : an interstitial is already shown");
            return;
        }
        listener.WillShowAd(placement);
        displayer.Show(portrait, landscape, () => Click(placement, placement.campaign.store_url), () => listener.DidCloseAd(placement));
        listener.DidShowAd(placement);
    }

    public void HandleNativeClick(GPCPlacement.AppInfos infos)
    {
        if (infos == null)
        {
            GPCLogs.LogWarning("GPCManager : native click without app infos");
            return;
        }
        Click(infos.placement, infos.store_url);
    }

    public void HandleVideoClick(GPCPlacement.SquareInfos infos)
    {
        if (infos == null)
        {
            GPCLogs.LogWarning("GPCManager : video click without video infos");
            return;
        }
        Click(infos.placement, infos.store_url);
    }

    private void Click(GPCPlacement placement, string storeURL)
    {
        GPCLogs.Log("GPCManager : click on " + placement.GetName() + ", opening " + storeURL, GPCLogs.LogLevel.SOME_EVENTS);
        listener.DidClickOnAd(placement);
        Application.OpenURL(storeURL);
    }
}
