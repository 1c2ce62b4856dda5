using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BuriedTreasures.Bottle;
using FishNet;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages
{
    // The player-message variant of the feed: the pool fills from the live
    // messages service (MessagesApiRequest) instead of a curated file.
    // Nothing moves until a bottle appears; then, on the server, the pool is
    // topped up in the background when it runs low.
    internal static class PlayerMessageFeed
    {
        /// <summary>
        /// Path asked of the service for a batch of random notes.
        /// </summary>
        private const string RandomPath = "/messages_random";
        /// <summary>
        /// Prefix on every log line from this feed, so its entries can be told apart from the other
        /// feeds' entries.
        /// </summary>
        private const string Tag = "[all]";
        // A sighting asks for more once fewer than this many are left.
        private const int RefillBelow = 10;

        // Ids handed out this session; when a later answer brings one of
        // them back, it waits at the back of the pool.
        private static readonly HashSet<string> HandedOut = new HashSet<string>();

        /// <summary>
        /// This array is never changed in place. Take and Merge each build a new array and swap it
        /// in, so a caller holding the old reference sees a consistent snapshot.
        /// </summary>
        private static PlayerMessage[] _messages;
        private static MonoBehaviour _runner;
        private static bool _fetching;

        /// <summary>
        /// False both before the first answer and once Take has emptied the pool.
        /// </summary>
        public static bool Loaded => _messages != null && _messages.Length > 0;

        public static int Count => _messages?.Length ?? 0;

        // Needs Begin to have run and the service to be configured.
        public static bool Enabled => _runner != null && MessagesApiRequest.IsConfigured;

        /// <summary>
        /// Name of the pool file from the older build. It is only ever deleted.
        /// </summary>
        private static string LegacyPoolPath =>
            Path.Combine(Paths.ConfigPath, "melrevo.howtofish.buriedtreasures.playermessages.json");

        public static void Begin(MonoBehaviour runner)
        {
            // The pool file from the pool-per-variant build, if any.
            MessageFeed.DeleteLegacyFile(LegacyPoolPath, Tag);
            // The runner must be set before anything can start a coroutine. Enabled stays false
            // until this line has run.
            _runner = runner;
            // This subscribes without unsubscribing, so calling Begin twice would run OnBottleSeen
            // twice per sighting.
            BottleSighting.Seen += OnBottleSeen;
        }

        // A bottle just appeared in the world. If the pool is running low,
        // ask for more in the background, so a later find doesn't have to
        // wait on the service.
        private static void OnBottleSeen()
        {
            // Only the server keeps and refills the pool. Clients ignore sightings.
            if (!InstanceFinder.IsServerStarted) return;
            if (!Enabled) { MessageQueueLog.Write($"{Tag} bottle: off, no ask"); return; }
            // At most one question in flight: two simultaneous sightings
            // would each read the same count and both fetch.
            if (_fetching) { MessageQueueLog.Write($"{Tag} bottle: ask in flight"); return; }

            // Example: with 3 left and RefillBelow at 10, this sighting asks for more. With 10
            // left, it does not.
            int left = Count;
            if (left >= RefillBelow)
            {
                MessageQueueLog.Write($"{Tag} bottle: {left} left, no ask");
                return;
            }
            Plugin.Log.LogDebug($"{Tag}: {left} message(s) left as a bottle appeared; asking for more.");
            MessageQueueLog.Write($"{Tag} bottle: {left} left (< {RefillBelow}), asking");
            _runner.StartCoroutine(Fetch());
        }

        // Hands out the next message and removes it from the pool; the
        // default value while disabled or while the pool is empty.
        public static PlayerMessage Take()
        {
            // Handing nothing out while disabled keeps a stale pool from being used after the
            // service stops being configured.
            if (!Enabled) return default;
            PlayerMessage[] pool = _messages;
            if (pool == null || pool.Length == 0) return default;

            // The pool works first in, first out. The front of the array is the freshest answer,
            // because Merge puts it first.
            PlayerMessage next = pool[0];
            // This records the id before the note leaves the pool, so a later answer that brings
            // it back sends it to the back.
            HandedOut.Add(next.Id);

            // Taking the last note leaves an empty array, not null. Loaded then turns false and
            // Count reads 0.
            var remaining = new PlayerMessage[pool.Length - 1];
            Array.Copy(pool, 1, remaining, 0, remaining.Length);
            _messages = remaining;
            return next;
        }

        // Marks a question as in flight for as long as it runs.
        private static IEnumerator Fetch()
        {
            _fetching = true;
            // Waits for the whole request, including the body read and the merge, before the flag
            // clears.
            yield return Attempt();
            // This line is reached only after Attempt has run to its end.
            _fetching = false;
        }

        // Combines a fresh answer with what's left in the pool instead of
        // replacing it, without duplicates: the answer comes first, then the
        // left-over messages, and anything already handed out goes last.
        private static PlayerMessage[] Merge(PlayerMessage[] answer, PlayerMessage[] left)
        {
            var merged = new List<PlayerMessage>();
            var held = new List<PlayerMessage>();
            var seen = new HashSet<string>();

            // A null pool counts as empty, so the first answer simply becomes the pool.
            foreach (PlayerMessage[] from in new[] { answer, left ?? new PlayerMessage[0] })
            foreach (PlayerMessage m in from)
            {
                // Duplicates keep their first position. An id both in the answer and left over
                // keeps its answer slot.
                if (!seen.Add(m.Id)) continue;
                // A repeat goes to the back instead of leaving.
                (HandedOut.Contains(m.Id) ? held : merged).Add(m);
            }
            // Example: answer [a, b], left [b, c], and a already handed out. The result is [b, c,
            // a].
            merged.AddRange(held);

            return merged.ToArray();
        }

        private static IEnumerator Attempt()
        {
            // Create may return null. It is logged first and then dropped by the check below.
            using (UnityWebRequest request = MessagesApiRequest.Create("GET", RandomPath, 10))
            {
                MessageQueueLog.Sent(Tag, request, "GET", RandomPath);
                if (request == null) yield break;

                yield return request.SendWebRequest();

                // This wording only feeds the warning logs. It names what players will keep
                // getting if this refill fails.
                string fallback = Loaded ? "the messages still in the pool"
                                         : MessageQueueLog.CuratedPool;
                string body;
                if (!MessageFeed.TryReadBody(request, Tag, fallback, out body))
                {
                    MessageQueueLog.Answered(Tag, "GET", RandomPath, MessageQueueLog.Failure(request));
                    yield break;
                }

                // The skip predicate never skips here. An answer that parses but has no valid
                // notes is treated as a failure and leaves the pool as it is.
                if (!TryParse(body, Tag, _ => false, out PlayerMessage[] messages) || messages.Length == 0)
                {
                    Plugin.Log.LogWarning($"{Tag}: the response held no usable messages; using {fallback}.");
                    MessageQueueLog.Answered(Tag, "GET", RandomPath, "nothing usable, pool unchanged");
                    yield break;
                }

                // Captured before the merge so the log can show the pool's size before and after.
                int before = Count;
                int repeats = 0;
                // Counts the answer's notes that were already handed out. Merge places these at
                // the back.
                foreach (PlayerMessage m in messages) if (HandedOut.Contains(m.Id)) repeats++;
                _messages = Merge(messages, _messages);
                Plugin.Log.LogDebug($"{Tag}: loaded {messages.Length} player messages; {_messages.Length} in the pool.");
                MessageQueueLog.Answered(Tag, "GET", RandomPath,
                    $"{messages.Length} notes ({repeats} repeats), pool {before} -> {_messages.Length}");
            }
        }

        /// <summary>
        /// Returns true with a possibly empty array once the JSON has the ids and messages arrays.
        /// Each caller decides what an empty array means.
        /// </summary>
        public static bool TryParse(string json, string tag, Predicate<string> skip, out PlayerMessage[] messages)
        {
            messages = null;
            if (string.IsNullOrEmpty(json)) return false;

            Payload payload;
            try { payload = JsonUtility.FromJson<Payload>(json); }
            catch (Exception e) { Plugin.Log.LogWarning($"{tag}: couldn't read the JSON ({e.Message})."); return false; }
            // JsonUtility leaves missing arrays null. Without both of these arrays there is
            // nothing to pair.
            if (payload?.ids == null || payload.messages == null) return false;

            // The arrays are paired by index, and any extra entries are dropped. Example: 5 ids
            // and 4 texts give at most 4 notes.
            int count = Mathf.Min(payload.ids.Length, payload.messages.Length);
            var kept = new List<PlayerMessage>(count);
            for (int i = 0; i < count; i++)
            {
                // Authors are optional, and a short authors array leaves the later notes with a
                // null author.
                string author = payload.authors != null && i < payload.authors.Length ? payload.authors[i] : null;
                var m = new PlayerMessage(payload.ids[i]?.Trim(), payload.messages[i]?.Trim(), author?.Trim());
                // Notes that fail IsValid after trimming are dropped silently, along with any id
                // the caller's predicate rejects.
                if (m.IsValid && !skip(m.Id)) kept.Add(m);
            }
            messages = kept.ToArray();
            return true;
        }

        // The service's answer: parallel arrays of ids, texts and authors.
        [Serializable]
        private sealed class Payload
        {
            public int version;
            public string[] ids;
            public string[] messages;
            public string[] authors;
        }
    }
}
