// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest doing real HTTP through HttpClient, file:// reads and audio loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource _cts;
        volatile bool _done;
        bool _sent;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => _done;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        /// <summary>
        /// Headers, url, method and timeout stay writable after SendWebRequest here. Unity throws
        /// InvalidOperationException once the request has been sent.
        /// </summary>
        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        string GetRequestHeader(string name) => _headers.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            _sent = true;
            _cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Run()
        {
            try
            {
                var u = new Uri(url);
                if (u.IsFile)
                {
                    if (!File.Exists(u.LocalPath)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                    Receive(File.ReadAllBytes(u.LocalPath));
                    if (result == Result.InProgress) result = Result.Success;
                    return;
                }
                using (var req = new HttpRequestMessage(new HttpMethod(method), u))
                {
                    if (uploadHandler?.data != null)
                    {
                        req.Content = new ByteArrayContent(uploadHandler.data);
                        string ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                        if (ct != null) req.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                    }
                    foreach (var h in _headers)
                        if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null && !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var resp = await Client.SendAsync(req, _cts.Token).ConfigureAwait(false))
                    {
                        responseCode = (long)resp.StatusCode;
                        Receive(await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                        if (responseCode >= 400) Fail(Result.ProtocolError, $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}");
                        else if (result == Result.InProgress) result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException) { Fail(Result.ConnectionError, "Request timeout"); }
            catch (HttpRequestException) { Fail(Result.ConnectionError, "Cannot connect to destination host"); }
            catch (Exception e) when (e is UriFormatException || e is IOException) { Fail(Result.ConnectionError, e.Message); }
            catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
            finally { _done = true; }
        }
        void Receive(byte[] bytes)
        {
            try { downloadHandler?.Receive(bytes); }
            catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
        }
        void Fail(Result r, string message) { if (result != Result.InProgress && result != Result.Success) return; result = r; error = message; }

        public void Dispose()
        {
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            _cts?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler : IDisposable
    {
        byte[] _data;
        internal virtual void Receive(byte[] bytes) => _data = bytes;
        public byte[] data => _data;
        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _url;
        readonly AudioType _type;
        AudioClip _clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { _url = url; _type = audioType; }
        public bool streamAudio { get; set; }
        /// <summary>
        /// Only the OGG header is checked, so MPEG and WAV requests accept any non-empty bytes.
        /// Unity fails such a request when the data cannot be decoded as the given type.
        /// </summary>
        internal override void Receive(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) throw new InvalidDataException("Audio data is empty");
            if (_type == AudioType.OGGVORBIS && (bytes.Length < 4 || Encoding.ASCII.GetString(bytes, 0, 4) != "OggS")) throw new InvalidDataException("Error: Cannot create FMOD::Sound instance for clip");
            base.Receive(bytes);
        }
        // The clip is made on first access (main thread); samples aren't decoded in the stand-in.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = www.downloadHandler as DownloadHandlerAudioClip;
            if (h?.data == null) return null;
            // Whatever the downloaded bytes hold, the clip always has 44100 samples at 44100 Hz,
            // mono. Unity takes length, frequency and channel count from the decoded audio.
            return h._clip ? h._clip : h._clip = AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(h._url).LocalPath), 44100, 1, 44100, h.streamAudio);
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; contentType = "application/octet-stream"; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
