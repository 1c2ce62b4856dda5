using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages;

// Asks the API for the notes already queued for each Steam player in the lobby whenever a bottle is sighted on the server, and hands them out
// one bottle at a time.
internal static class TargetedMessageFeed
{
    private const string TargetedPath = "/messages_targeted";
    private const string Tag = "[targeted]";
    private const float CooldownSeconds = 120f;
    private const float RetryAfterFailureSeconds = 60f;
    private static MonoBehaviour _runner;

    public static bool Enabled => _runner != null && MessagesApiRequest.IsConfigured && Settings.Memos.TargetedMessagesEnabled.Value;

    public static void Begin(MonoBehaviour runner)
    {
        _runner = runner;
        Bottle.BottleSighting.Seen += OnBottleSeen;
    }

    // Hands over one player's queued note, one bottle's worth at a time.
    public static PlayerMessage Take(ulong steamId)
    {
        // This is called for every bottle, and off here is the ordinary case, so it has to read the config before it looks at the queues.
        if (!Enabled)
        {
            return default(PlayerMessage);
        }

        if (!Queues.TryGetValue(steamId, out List<PlayerMessage> queue) || queue.Count == 0)
        {
            return default(PlayerMessage);
        }

        // Notes go out in the order the server sent them, and each one is recorded in Written so a
        // later fetch can't bring it back.
        PlayerMessage next = queue[0];
        queue.RemoveAt(0);
        Written.Add(next.Id);
        return next;
    }

    public static void ClearAll()
    {
        MessageQueueLog.Write(
            $"{Tag} session end: dropped {Queues.Count} queue(s), {Fetching.Count} ask(s) in flight");
        Queues.Clear();
        Fetching.Clear();
        // Only the session counter keeps answers that are still in flight from filling the cleared
        // queues; Written and the cooldowns survive the session end.
        _session++;
    }

    public static int QueuedTotal
    {
        get
        {
            int total = 0;
            foreach (List<PlayerMessage> queue in Queues.Values) { total += queue.Count; }
            return total;
        }
    }

    private static readonly Dictionary<ulong, List<PlayerMessage>> Queues = new Dictionary<ulong, List<PlayerMessage>>();
    private static readonly HashSet<ulong> Fetching = new HashSet<ulong>();
    private static readonly Dictionary<ulong, float> NextAskAllowed = new Dictionary<ulong, float>();
    private static readonly HashSet<string> Written = new HashSet<string>();

    // Bumped when the session ends, so an answer that lands afterwards knows it's gone.
    private static int _session;

    // Rebuilt on every sighting, so a player who has left the lobby just drops out of it.
    private static readonly HashSet<ulong> InLobby = new HashSet<ulong>();
    private static readonly List<ulong> Left = new List<ulong>();

    private static void OnBottleSeen()
    {
        if (!InstanceFinder.IsServerStarted) { return; }

        if (!Enabled)
        {
            MessageQueueLog.Write($"{Tag} bottle: off, no ask");
            return;
        }

        int max = Mathf.Max(1, Settings.Bottles.MaxBottlesAtOnce.Value);
        StringBuilder roll = MessageQueueLog.On ? new StringBuilder() : null;
        // InLobby is reused across sightings and must be cleared first, or a player who left would
        // still count as present and keep their queue.
        InLobby.Clear();

        List<Player> players = PlayerManager.Players;
        for (int p = 0; p < players.Count; p++)
        {
            Player player = players[p];
            ulong steamId = player != null ? (ulong)player.SteamID : 0;
            if (steamId == 0) { continue; }    // No Steam behind it, nobody to write a note under.
            InLobby.Add(steamId);

            int queued = Queues.TryGetValue(steamId, out List<PlayerMessage> queue) ? queue.Count : 0;
            roll?.Append(roll.Length > 0 ? ", " : string.Empty).Append(player.SteamName).Append(' ').Append(queued).Append(' ');

            // A player is asked only while their queue is shorter than the bottle cap, and at most
            // one ask per player is in flight.
            if (queued >= max) { roll?.Append("full"); continue; }
            if (Fetching.Contains(steamId)) { roll?.Append("in flight"); continue; }
            if (NextAskAllowed.TryGetValue(steamId, out float next) && Time.unscaledTime < next)
            {
                roll?.Append($"cooldown {(next - Time.unscaledTime):0}s");
                continue;
            }

            Fetching.Add(steamId);
            // The failure retry delay is set before the ask goes out, so an answer that never
            // parses still holds this player off for 60 seconds; a good answer replaces it with
            // the longer cooldown.
            NextAskAllowed[steamId] = Time.unscaledTime + RetryAfterFailureSeconds;
            roll?.Append("ask");
            // The session number travels with the coroutine, so an answer can tell whether
            // ClearAll ran while it was in flight.
            _runner.StartCoroutine(Fetch(steamId, player.SteamName, _session));
        }

        if (roll != null)
        {
            MessageQueueLog.Write(
                $"{Tag} bottle (want {max}): {(roll.Length > 0 ? roll.ToString() : "no Steam players")}");
        }

        // Players no longer in the lobby lose their queue.
        Left.Clear();
        // The leavers are gathered into Left first and removed afterwards, because removing from
        // Queues while enumerating its keys would throw.
        foreach (ulong steamId in Queues.Keys)
        {
            if (!InLobby.Contains(steamId)) { Left.Add(steamId); }
        }

        foreach (ulong steamId in Left)
        {
            MessageQueueLog.Write($"{Tag} {steamId} left: dropped {Queues[steamId].Count} queued");
            Queues.Remove(steamId);
        }
    }

    private static IEnumerator Fetch(ulong steamId, string nameForLog, int session)
    {
        string name = $"{nameForLog} ({steamId})";
        string path = TargetedPath + "/" + steamId.ToString(CultureInfo.InvariantCulture);
        using (UnityWebRequest request = MessagesApiRequest.Create("GET", path, 10))
        {
            MessageQueueLog.Sent(Tag, request, "GET", path);
            if (request != null) { yield return request.SendWebRequest(); }

            // This check comes before Fetching.Remove: after ClearAll, Fetching belongs to the new
            // session, and a stale answer must not clear a new session's in-flight mark.
            if (session != _session)
            {
                MessageQueueLog.Answered(Tag, "GET", path, $"{nameForLog}, answer from an earlier session, dropped");
                yield break;
            }

            Fetching.Remove(steamId);
            if (request == null) { yield break; }

            if (!MessageFeed.TryReadBody(request, Tag, "the notes already queued", out string body))
            {
                MessageQueueLog.Answered(Tag, "GET", path, $"{nameForLog}, {MessageQueueLog.Failure(request)}");
                yield break;
            }

            // Written.Contains is passed in so notes already handed out this run are not queued a
            // second time.
            if (!PlayerMessageFeed.TryParse(body, Tag, Written.Contains, out PlayerMessage[] notes))
            {
                // A body that parses as no note format at all: the queue is kept.
                Plugin.Log.LogWarning($"{Tag}: the response wasn't a messages payload; keeping the notes already queued for {name}.");
                MessageQueueLog.Answered(Tag, "GET", path, $"{nameForLog}, not a messages payload, queue kept");
                yield break;
            }

            // Only an answer that parses earns the cooldown.
            NextAskAllowed[steamId] = Time.unscaledTime + CooldownSeconds;
            int before = Queues.TryGetValue(steamId, out List<PlayerMessage> old) ? old.Count : 0;
            // The answer replaces the queue instead of adding to it, so the server's list is the
            // whole truth; notes taken meanwhile are filtered by Written.
            Queues[steamId] = new List<PlayerMessage>(notes);
            Plugin.Log.LogDebug($"{Tag}: {notes.Length} unwritten note(s) queued for {name}.");
            MessageQueueLog.Answered(Tag, "GET", path, $"{nameForLog}, queue {before} -> {notes.Length}");
        }
    }
}
