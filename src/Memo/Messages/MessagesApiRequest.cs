using System;
using UnityEngine.Networking;

namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// Requests to the messages service at <c>[Memos] PlayerMessagesUrl</c>. No key goes with them.
/// </summary>
internal static class MessagesApiRequest
{
    /// <summary>The player-message feeds are on: switched on, with a usable address.</summary>
    public static bool IsConfigured => Settings.Memos.PlayerMessagesEnabled.Value && CanSign;

    /// <summary>A request can be built: the address is an absolute http(s) URL.</summary>
    public static bool CanSign => BaseUrl != null;

    private static string BaseUrl =>
        Uri.TryCreate(Settings.Memos.PlayerMessagesUrl.Value?.Trim(), UriKind.Absolute, out Uri uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.AbsoluteUri.TrimEnd('/')
            : null;

    /// <summary>A request for <paramref name="path"/> (starting with '/'), or null when none can be built.</summary>
    public static UnityWebRequest Create(string method, string path, int timeoutSeconds)
    {
        string baseUrl = BaseUrl;
        if (baseUrl == null) return null;
        return new UnityWebRequest(baseUrl + path, method, new DownloadHandlerBuffer(), null) { timeout = timeoutSeconds };
    }
}
