/*
 * Polls a remote endpoint every ten seconds for pending viewer events tied to the configured link
 * code, spawns each event near the local player as a bottle or chest, and reports each spawned
 * event back as done. Update runs a poll only when settings, request signing, a started server,
 * both spawn APIs and the local player's body are all ready. Poll then downloads a payload of
 * parallel arrays and handles its events one by one. Two fields are shared across polls: _polling
 * keeps a single Poll coroutine running, and _spawned stops an id spawning twice in a session
 * while still letting its done report be resent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Memo.Messages;
using FishNet;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Twitch
{
    /// <summary>
    /// Polls the Twitch extension API for events that are waiting and spawns them in the world.
    /// </summary>
    internal sealed class TwitchEventFeed : MonoBehaviour
    {
        private const string Tag = "[Twitch]";

        private const float PollSeconds = 10f;
        /// <summary>
        /// Drop points are searched for between 6 and 18 units from the player; if none is found,
        /// the item goes 3 units ahead instead.
        /// </summary>
        private const float MinDistance = 6f;
        private const float MaxDistance = 18f;
        private const float FallbackAhead = 3f;

        /// <summary>
        /// JsonUtility fills these by field name; index i of each array describes one event, so
        /// ids[i], kinds[i], messages[i] and authors[i] belong together.
        /// </summary>
        [Serializable]
        private sealed class Payload
        {
            public int version;
            public string[] ids;
            public string[] kinds;
            public string[] messages;
            public string[] authors;
        }

        /// <summary>
        /// An id stays here even when its done report fails, so a later poll listing it again only
        /// re-sends the report.
        /// </summary>
        private readonly HashSet<string> _spawned = new HashSet<string>();
        /// <summary>
        /// Kinds already warned about, so each unknown kind is logged once per session.
        /// </summary>
        private readonly HashSet<string> _warnedKinds = new HashSet<string>();
        private float _nextPoll;
        private bool _polling;

        private static string LinkCode
        {
            get
            {
                // Null counts as empty, and dashes and spaces are removed, so "AB-12 34" becomes
                // "AB1234".
                return (BuriedTreasures.Settings.Twitch.LinkCode.Value ?? string.Empty)
                    .Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
            }
        }

        private void Update()
        {
            // Unscaled time keeps the interval steady while the game's time scale is changed or
            // paused.
            if (_polling || Time.unscaledTime < _nextPoll)
            {
                return;
            }

            // The next poll time is set before the readiness checks, so a failed check waits a
            // full interval rather than retrying every frame.
            _nextPoll = Time.unscaledTime + PollSeconds;

            if (LinkCode.Length == 0 || !MessagesApiRequest.CanSign)
            {
                return;
            }

            if (!InstanceFinder.IsServerStarted || !BottleApi.IsReady || !ChestApi.IsReady)
            {
                return;
            }

            if (PlayerBody.Of(Player.LocalPlayer) == null)
            {
                return;
            }

            // The code is read once here and passed in, so the whole poll uses the value it
            // started with.
            StartCoroutine(Poll(LinkCode));
        }

        private IEnumerator Poll(string code)
        {
            _polling = true;
            // The finally block clears _polling on every exit, including each early yield break.
            try
            {
                Payload payload;
                using (UnityWebRequest request = MessagesApiRequest.Create(
                    "GET", "/twitch_events/" + code, 10))
                {
                    if (request == null)
                    {
                        yield break;
                    }

                    yield return request.SendWebRequest();

                    if (request.responseCode == 404)
                    {
                        Plugin.Log.LogWarning(Tag + " The link code isn't recognised. Copy a fresh one " +
                            "from the extension's configuration page into [Twitch] LinkCode.");
                        // An unknown code puts the next poll 60 seconds out instead of 10.
                        _nextPoll = Time.unscaledTime + 60f;
                        yield break;
                    }

                    string body;
                    if (!MessageFeed.TryReadBody(request, Tag, "nothing this poll", out body))
                    {
                        yield break;
                    }

                    // A malformed body is logged and ends this poll; the next poll tries again.
                    try
                    {
                        payload = JsonUtility.FromJson<Payload>(body);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning(Tag + " Couldn't read the events (" + ex.Message + ").");
                        yield break;
                    }
                }

                // Ids and kinds are required; messages and authors may be missing, and At turns
                // those into empty strings.
                if (payload == null || payload.ids == null || payload.kinds == null)
                {
                    yield break;
                }

                // The loop stops at the shorter of ids and kinds, so with 3 ids and 2 kinds only
                // events 0 and 1 are handled.
                for (int i = 0; i < payload.ids.Length && i < payload.kinds.Length; i++)
                {
                    string id = payload.ids[i];
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    // Never spawn the same event twice in one session.
                    if (!_spawned.Contains(id))
                    {
                        bool spawned;
                        try
                        {
                            // Exceptions are caught here so one bad event cannot end the poll; a
                            // failed event is neither recorded nor reported, so it comes back on
                            // the next poll.
                            spawned = TrySpawn(id, payload.kinds[i], At(payload.messages, i), At(payload.authors, i));
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogError($"{Tag} Spawning event {id} failed: {ex}");
                            spawned = false;
                        }

                        if (!spawned)
                        {
                            continue;
                        }

                        _spawned.Add(id);
                    }

                    // Only an event that is actually in the world is reported delivered.
                    yield return ReportDone(code, id);
                }
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>
        /// Returns the trimmed entry, or an empty string when the array is null or too short or
        /// holds null at that index.
        /// </summary>
        private static string At(string[] values, int index)
        {
            return values == null || index >= values.Length ? string.Empty : (values[index] ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns true only when an item was spawned; a missing body, an unknown kind or a null
        /// result from a spawn API gives false.
        /// </summary>
        private bool TrySpawn(string id, string kind, string message, string author)
        {
            Player local = Player.LocalPlayer;
            if (PlayerBody.Of(local) == null)
            {
                return false;
            }

            Vector3 point = DropPoint(local);
            string who = author.Length > 0 ? author : "a viewer";

            Item spawned;
            switch (kind)
            {
                case "note":
                    spawned = BottleApi.SpawnBottle(point, BottleContent.Note(NoteText(id, message, author)));
                    break;
                case "map":
                    spawned = BottleApi.SpawnBottle(point, BottleContent.TreasureMap());
                    break;
                case "chest":
                    spawned = ChestApi.SpawnChest(point);
                    break;
                default:
                    // HashSet.Add returns false for a kind already present, which limits the
                    // warning to once per kind.
                    if (_warnedKinds.Add(kind))
                    {
                        Plugin.Log.LogWarning(Tag + " Event " + id + " is a '" + kind + "', which this version can't " +
                            "spawn. Update BuriedTreasures to receive it.");
                    }
                    return false;
            }

            if (spawned == null)
            {
                return false;
            }

            Plugin.Log.LogInfo(Tag + " " + who + " sent a " + kind + " (event " + id + ").");
            return true;
        }

        private static string NoteText(string id, string message, string author)
        {
            // Uses the viewer's message when there is one; otherwise a default line naming the
            // author, or a generic line when the author is empty too.
            return message.Length > 0
                ? new PlayerMessage(id, message, author).PaperText()
                : author.Length > 0
                    ? author + " sent you this bottle from Twitch chat."
                    : "A viewer sent you this bottle from Twitch chat.";
        }

        private static Vector3 DropPoint(Player host)
        {
            Vector3 body = PlayerBody.PositionOf(host);
            Vector3 found;
            // The number of search attempts comes from the Bottles PlacementAttempts setting.
            if (OpenWaterFinder.TryFind(body, MinDistance, MaxDistance,
                BuriedTreasures.Settings.Bottles.PlacementAttempts.Value, out found))
            {
                return found;
            }

            // The fallback is 3 units along the player's flat forward direction, with no water
            // check.
            return body + PlayerBody.FlatForward(host) * FallbackAhead;
        }

        private static IEnumerator ReportDone(string code, string id)
        {
            using (UnityWebRequest request = MessagesApiRequest.Create(
                "POST", "/twitch_event_done/" + code + "/" + id, 10))
            {
                if (request == null)
                {
                    yield break;
                }

                yield return request.SendWebRequest();

                // A failed report is only logged; the id stays in _spawned, so a later poll that
                // still lists it re-sends the report without spawning again.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogDebug($"{Tag} Couldn't report event {id} delivered ({request.responseCode} {request.error}); " +
                        "will retry on the next poll.");
                }
            }
        }
    }
}
