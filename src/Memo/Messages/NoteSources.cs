using System;
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// Where a note's words come from: a note queued for the holder, then a player message, then a
/// curated line (<c>[Memos] Messages</c> when set, else the file at <c>[Memos] MessagesUrl</c>, cached).
/// </summary>
internal static class NoteSources
{
    private const string Tag = "[curated]";

    // Written when neither player messages nor curated lines are to be had.
    private const string StockLine = "The ink has run. Only the sea knows what this said.";

    private static string[] _fetched = new string[0];

    private static string CachePath => Path.Combine(Paths.ConfigPath, "melrevo.howtofish.buriedtreasures.messages.json");

    /// <summary><c>[Memos] Messages</c> (lines split by '|' or new lines) wins over the fetched file.</summary>
    private static string[] Curated
    {
        get
        {
            string[] own = Array.FindAll(
                Array.ConvertAll((Settings.Memos.Messages.Value ?? string.Empty).Split('|', '\n'), l => l.Trim()),
                l => l.Length > 0);
            return own.Length > 0 ? own : _fetched;
        }
    }

    public static void Begin(MonoBehaviour runner)
    {
        PlayerMessageFeed.Begin(runner);
        TargetedMessageFeed.Begin(runner);
        if (MessageFeed.TryLoadCache<string[]>(CachePath, Tag, TryParse, out string[] cached)) Use(cached, "the cache");
        string url = Settings.Memos.MessagesUrl.Value?.Trim();
        if (!string.IsNullOrEmpty(url)) runner.StartCoroutine(Fetch(url));
    }

    public static void ClearSession() => TargetedMessageFeed.ClearAll();

    /// <summary>The next note queued for <paramref name="holder"/>'s Steam id, if any.</summary>
    public static bool TryTakeAddressed(Player holder, out MemoMessage message, out PlayerMessage meant)
    {
        meant = TargetedMessageFeed.Take((ulong)holder.SteamID);
        message = meant.IsValid ? new MemoMessage(meant) : null;
        return message != null;
    }

    /// <summary>A player message, else a curated line, else the stock line; <paramref name="from"/> says which.</summary>
    public static MemoMessage PickAnonymous(out string from)
    {
        PlayerMessage taken = PlayerMessageFeed.Take();
        if (taken.IsValid)
        {
            from = $"[all] {taken}";
            return new MemoMessage(taken);
        }

        string[] curated = Curated;
        from = curated.Length > 0 ? MessageQueueLog.CuratedPool : "the stock line";
        return MemoMessage.Of(curated.Length > 0 ? curated[UnityEngine.Random.Range(0, curated.Length)] : StockLine);
    }

    private static IEnumerator Fetch(string url)
    {
        using UnityWebRequest request = UnityWebRequest.Get(url);
        request.timeout = 10;
        yield return request.SendWebRequest();

        string fallback = _fetched.Length > 0 ? "the cached curated messages" : "the stock line";
        if (!MessageFeed.TryReadBody(request, Tag, fallback, out string body)) yield break;
        if (!TryParse(body, out string[] lines))
        {
            Plugin.Log.LogWarning($"{Tag} {url} held no messages; using {fallback}.");
            yield break;
        }
        // Only a file that parsed replaces the cache.
        Use(lines, url);
        MessageFeed.SaveCache(CachePath, Tag, body);
    }

    private static void Use(string[] lines, string source)
    {
        _fetched = lines;
        Plugin.Log.LogInfo($"{Tag} {lines.Length} message(s) from {source}.");
    }

    /// <summary>The curated file: <c>{"messages": ["...", ...]}</c>; blank lines are dropped and none left is a failure.</summary>
    private static bool TryParse(string json, out string[] lines)
    {
        lines = null;
        try { lines = JsonUtility.FromJson<Payload>(json)?.messages; }
        catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Couldn't read the JSON ({e.Message})."); }
        if (lines == null) return false;
        lines = Array.FindAll(lines, l => !string.IsNullOrWhiteSpace(l));
        return lines.Length > 0;
    }

    [Serializable]
    private sealed class Payload
    {
        public string[] messages;
    }
}
