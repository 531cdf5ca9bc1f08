// Stand-in for the cross-promo SDK core (an ad service): file helpers the SDK and GPCImageDownloader use.
using System.IO;
using UnityEngine;

internal static class GPCTools
{
    // The local file of a downloaded resource: persistentDataPath plus the URL's file name.
    public static string FilenameFromURL(string url)
    {
        int end = url.IndexOfAny(new[] { '?', '#' });
        string name = Path.GetFileName(end < 0 ? url : url.Substring(0, end));
        Directory.CreateDirectory(Application.persistentDataPath);
        return Path.Combine(Application.persistentDataPath, name);
    }
}
