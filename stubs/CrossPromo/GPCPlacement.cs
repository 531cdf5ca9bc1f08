// Stand-in for the cross-promo SDK core (an ad service): a placement, the campaign it shows and its files.
using System.IO;
using UnityEngine;

public class GPCPlacement
{
    internal enum Kind
    {
        Native,
        Fullscreen,
        SquareVideo
    }

    public class AppInfos
    {
        public Sprite icon;
        public string title;
        public string description;
        public string store_url;
        internal GPCPlacement placement;
    }

    public class SquareInfos
    {
        public string title;
        public string app_name;
        public string button;
        public bool exclamation;
        public string video_url;
        public string store_url;
        internal GPCPlacement placement;
    }

    private readonly GPCManager manager;
    private readonly string name;
    internal readonly Kind kind;
    internal readonly GPCManager.Campaign campaign;
    // True for the manager's own placements that only fetch an app's icon for native infos.
    internal readonly bool iconOnly;
    internal string iconPath;
    internal string videoPath;
    internal string portraitKey;
    internal string landscapeKey;
    internal int nativeCursor;

    internal GPCPlacement(GPCManager owner, string placementName, Kind placementKind, GPCManager.Campaign app, bool onlyIcon = false)
    {
        manager = owner;
        name = placementName;
        kind = placementKind;
        campaign = app;
        iconOnly = onlyIcon;
    }

    public string GetName() { return name; }
    public string GetIconURL() { return manager.AbsoluteURL(campaign.icon); }
    public string GetVideoURL() { return manager.AbsoluteURL(campaign.video); }
    public string GetPortraitURL() { return manager.AbsoluteURL(campaign.portrait); }
    public string GetLandscapeURL() { return manager.AbsoluteURL(campaign.landscape); }
    public bool HasVideo() { return kind == Kind.SquareVideo && !string.IsNullOrEmpty(campaign.video); }
    public bool HasPortraitImage() { return kind == Kind.Fullscreen && !string.IsNullOrEmpty(campaign.portrait); }
    public bool HasLandscapeImage() { return kind == Kind.Fullscreen && !string.IsNullOrEmpty(campaign.landscape); }

    // The Set* methods are GPCImageDownloader's callbacks: a file on disk, or a key of GPCDisplayer's cache.
    public void SetIcon(string path)
    {
        if (!File.Exists(path))
        {
            GPCLogs.LogWarning("GPCPlacement : icon of " + name + " missing at " + path);
            return;
        }
        bool first = iconPath == null;
        iconPath = path;
        if (first)
        {
            manager.OnIconReady(this);
        }
    }

    public void SetVideo(string path)
    {
        if (!File.Exists(path))
        {
            GPCLogs.LogWarning("GPCPlacement : video of " + name + " missing at " + path);
            return;
        }
        videoPath = path;
        GPCLogs.Log("GPCPlacement : video of " + name + " is on disk", GPCLogs.LogLevel.ALL_EVENTS);
    }

    public void SetPortrait(string key)
    {
        portraitKey = key;
    }

    public void SetLandscape(string key)
    {
        landscapeKey = key;
    }
}
