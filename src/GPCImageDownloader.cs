/*
 * Downloads a placement's icon plus either its video or its portrait and landscape images, each on
 * its own coroutine, and passes a file name to the placement's setter. A Last-Modified value saved
 * in PlayerPrefs under "date_" plus the URL's file name is sent back as If-Modified-Since, so an
 * unchanged resource can answer 304 and is not fetched again. Icons and videos are written to
 * disk, other images go into the cache of a GPCDisplayer on the same GameObject, and failed
 * requests are retried after a growing delay.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using UnityEngine.Networking;
using System;
using System.Globalization;

internal class GPCImageDownloader : MonoBehaviour
{    
    private delegate void DownloadDelegate(string assetPath);

    /// <summary>
    /// Per-request state; the same instance is reused across retries, so attempts keeps counting
    /// and a callback set to null stays null.
    /// </summary>
    private class LoadingInfos
    {
        public string url;
        public DownloadDelegate callback;
        public bool video;
        public bool icon;
        public int attempts;
        public string lastDL;

        public LoadingInfos(string u, bool v, bool i, DownloadDelegate l)
        {
            url = u;
            video = v;
            icon = i;
            callback = l;
            attempts = 0;
            // Computed once here, so every retry of this instance sends the same If-Modified-Since
            // value.
            lastDL = GetResourceLastDL(url);
        }
    };

    public void LoadResources(GPCPlacement placement)
    {
        Load(new LoadingInfos(placement.GetIconURL(), false, true, placement.SetIcon));

        if (placement.HasVideo())
        {
            Load(new LoadingInfos(placement.GetVideoURL(), true, false, placement.SetVideo));
        }
        else
        {
            if (placement.HasPortraitImage())
            {
                Load(new LoadingInfos(placement.GetPortraitURL(), false, false, placement.SetPortrait));
            }

            if (placement.HasLandscapeImage())
            {
                Load(new LoadingInfos(placement.GetLandscapeURL(), false, false, placement.SetLandscape));
            }
        }
    }

    /// <summary>
    /// Returns DateTime.MinValue when no date is stored for this URL or the stored text does not
    /// parse.
    /// </summary>
    private static DateTime GetURLDateTime(string rscURL)
    {
        string fileName = GPCTools.FilenameFromURL(rscURL);
        string playerPref = "date_" + fileName;

        string playerPrefVal = PlayerPrefs.GetString(playerPref, null);
        if (playerPrefVal == null) 
        {
            return DateTime.MinValue;
        }

        DateTime parsed;
        // AdjustToUniversal yields a UTC value, which matches the GMT suffix that the "r" format
        // writes in GetResourceLastDL.
        if (DateTime.TryParse(playerPrefVal, null, DateTimeStyles.AdjustToUniversal, out parsed))
        {
            return parsed;
        }
        else
        {
            return DateTime.MinValue;
        }
    }

    private static string GetResourceLastDL(string rscURL)
    {
        // With nothing stored, this sends the RFC 1123 form of DateTime.MinValue, which lies
        // before any real modification time, so a server honouring the header treats the resource
        // as changed.
        return GetURLDateTime(rscURL).ToString("r");
    }

    private static void SetPlacementDLDate(LoadingInfos infos, string lastChangeDate)
    {
        string fileName = GPCTools.FilenameFromURL(infos.url);
        // Must build the same key as GetURLDateTime, or saved dates are never read back.
        string playerPref = "date_" + fileName;
        PlayerPrefs.SetString(playerPref, lastChangeDate);
    }

    private void Load(LoadingInfos infos)
    {
        StartCoroutine(DownloadAsset(infos));
    }

    private IEnumerator DownloadAsset(LoadingInfos assetInfos)
    {
        string filename;
        if (assetInfos.icon || assetInfos.video)
        {
            filename = GPCTools.FilenameFromURL(assetInfos.url);
        }
        else
        {
            // Icons and videos use the file name GPCTools derives, while other images use the last
            // path segment of the URL, which also names the texture in the displayer cache.
            filename = Path.GetFileName(assetInfos.url);
        }

        // On the first attempt an existing file is handed over at once; clearing the callback
        // stops the success path from calling it again, while the request still runs to refresh
        // the file.
        if (assetInfos.attempts == 0 && File.Exists(filename))
        {
            assetInfos.callback(filename);
            assetInfos.callback = null;
        }
        
        UnityWebRequest www;
        if (assetInfos.video)
        {
            www = UnityWebRequest.Get(assetInfos.url);
        }
        else
        {
            www = UnityWebRequestTexture.GetTexture(assetInfos.url);
        }
        
        www.SetRequestHeader("If-Modified-Since", assetInfos.lastDL);
        www.redirectLimit = 1;
        www.disposeDownloadHandlerOnDispose = false;
        www.chunkedTransfer = true;

        yield return www.SendWebRequest();

        if (www.error == null || www.error.Equals(string.Empty))
        {
            if (www.responseCode != 304)
            {
                // This stores the server's Last-Modified value as it is, and it is sent back
                // unchanged on the next request; a reply without one stores nothing.
                string lastModified;
                if (www.GetResponseHeaders().TryGetValue("Last-Modified", out lastModified))
                {
                    SetPlacementDLDate(assetInfos, lastModified);
                }

                if (assetInfos.icon || assetInfos.video)
                {
                    File.WriteAllBytes(filename, www.downloadHandler.data);
                }
                else
                {
                    gameObject.GetComponent<GPCDisplayer>().PutInCache(filename, ((DownloadHandlerTexture)www.downloadHandler).texture);
                }
            }
            else
            {
                GPCLogs.Log("Resource didn't change, no download (optimization)", GPCLogs.LogLevel.ALL_EVENTS);
            }
            if (assetInfos.callback != null)
            {
                assetInfos.callback(filename);
            }
        }
        else
        {
            assetInfos.attempts++;
            // Waits 2 seconds after the first failure, 4 after the second and 6 after the third;
            // Load then starts a new coroutine with the same infos.
            yield return new WaitForSeconds(2 * assetInfos.attempts);
            Load(assetInfos);
        }
        // Both are released once the file or texture has been handed on, or the retry started.
        www.Dispose();
        www.downloadHandler.Dispose();
    }

}
