using System.Collections;
using System.Collections.Generic;
using BuriedTreasures.Bottle;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages
{
    // Tells the messages service that a player message was read, once per
    // message per session, and only while the service is configured. Best
    // effort: a failed report is forgotten so a later pick-up retries it.
    internal static class PlayerMessageReads
    {
        /// <summary>
        /// Ids reported or being reported this session. A failed send removes its id again.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static MonoBehaviour _runner;

        public static void Begin(MonoBehaviour runner)
        {
            _runner = runner;
        }

        public static void Report(string messageId)
        {
            // Without a runner or a configured service, nothing is recorded, so the same id can be
            // reported once both are ready.
            if (string.IsNullOrEmpty(messageId) || _runner == null || !MessagesApiRequest.IsConfigured)
                return;
            // Into the set before the send: a pick-up event can repeat, and
            // two sends racing past each other would count the read twice.
            if (!Reported.Add(messageId)) return;
            // The send runs on the runner's coroutines, so it stops if that object is destroyed.
            _runner.StartCoroutine(Send(messageId));
        }

        private static IEnumerator Send(string messageId)
        {
            // The id goes into the path as it is, with no escaping.
            string path = "/message_read/" + messageId;
            // Create may return null. Send logs that request and then stops, and the id stays in
            // Reported.
            using (UnityWebRequest request = MessagesApiRequest.Create("POST", path, 10))
            {
                MessageQueueLog.Sent("[reads]", request, "POST", path);
                if (request == null) yield break;
                yield return request.SendWebRequest();
                // Any result other than Success counts as a failure, whether from the connection,
                // the protocol or the data.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    MessageQueueLog.Answered("[reads]", "POST", path,
                        MessageQueueLog.Failure(request) + ", retried on a later pick-up");
                    // Not counted as reported, so the next pick-up retries
                    // instead of going quiet after one failed request.
                    Reported.Remove(messageId);
                    Plugin.Log.LogDebug($"[Memo] Couldn't report message {messageId} as read ({request.responseCode} {request.error}).");
                }
                else
                {
                    Plugin.Log.LogDebug($"[Memo] Reported message {messageId} as read.");
                    MessageQueueLog.Answered("[reads]", "POST", path, "read counted");
                }
            }
        }
    }
}
