using System;
using System.IO;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// What the fetched feeds share: a cache file on this machine and reading a request's answer.
/// </summary>
internal static class MessageFeed
{
    public delegate bool Parser<T>(string text, out T value);

    /// <summary>False when there is no cache, it can't be read, or <paramref name="parse"/> rejects it.</summary>
    public static bool TryLoadCache<T>(string path, string tag, Parser<T> parse, out T value)
    {
        value = default;
        try
        {
            if (!File.Exists(path)) return false;
            if (parse(File.ReadAllText(path), out value)) return true;
            Plugin.Log.LogWarning($"{tag} The cache {Path.GetFileName(path)} couldn't be read; ignoring it.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{tag} Couldn't read the cache {Path.GetFileName(path)} ({e.Message}).");
        }
        return false;
    }

    public static void SaveCache(string path, string tag, string text)
    {
        try { File.WriteAllText(path, text); }
        catch (Exception e) { Plugin.Log.LogWarning($"{tag} Couldn't write the cache {Path.GetFileName(path)} ({e.Message})."); }
    }

    /// <summary>The answer's text, or false with a warning naming <paramref name="fallback"/>, what stays in use.</summary>
    public static bool TryReadBody(UnityWebRequest request, string tag, string fallback, out string body)
    {
        body = null;
        if (request.result != UnityWebRequest.Result.Success)
        {
            // The URL isn't logged: a path can carry a Twitch link code.
            Plugin.Log.LogWarning($"{tag} The request failed ({request.responseCode} {request.error}); using {fallback}.");
            return false;
        }
        body = request.downloadHandler?.text ?? string.Empty;
        return true;
    }

    public static void DeleteLegacyFile(string path, string tag)
    {
        try
        {
            if (!File.Exists(path)) return;
            File.Delete(path);
            Plugin.Log.LogDebug($"{tag} Deleted the old file {Path.GetFileName(path)}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{tag} Couldn't delete the old file {Path.GetFileName(path)} ({e.Message}).");
        }
    }
}
