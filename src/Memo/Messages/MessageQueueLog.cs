using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// A trace of the message queues (asks, answers, who got which note), on with <c>[Memos] LogMessageQueues</c>.
/// </summary>
internal static class MessageQueueLog
{
    /// <summary>How the logs name the curated messages, the pool used when no player message is left.</summary>
    public const string CuratedPool = "the curated messages";

    public static bool On => Settings.Memos.LogMessageQueues.Value;

    public static void Write(string line)
    {
        if (On) Plugin.Log.LogInfo("[Message queues] " + line);
    }

    /// <summary>A null request is one that couldn't be built.</summary>
    public static void Sent(string tag, UnityWebRequest request, string method, string path) =>
        Write($"{tag} {method} {path} " + (request != null ? "sent" : "not sent: no usable messages service address"));

    public static void Answered(string tag, string method, string path, string outcome) =>
        Write($"{tag} {method} {path} answered: {outcome}");

    public static string Failure(UnityWebRequest request) => $"failed ({request.responseCode} {request.error})";
}
