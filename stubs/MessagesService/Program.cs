// Stand-in for the maker's web services (player messages, targeted notes, Twitch events, the curated messages file): a minimal HTTP server on 127.0.0.1.
// Usage: MessagesService PORT [DATA_FOLDER]   (DATA_FOLDER defaults to the data/ folder next to the program)
// Data files in DATA_FOLDER, read once at start, each optional:
//   messages.json  player messages handed out at random: [{"id": "m1", "message": "text", "author": "name"}, ...]
//   targeted.json  notes queued per Steam id: {"76561198000000001": [{"id": "t1", "message": "text", "author": "name"}, ...]}
//   twitch.json    pending Twitch events per link code: {"ABCD12": [{"id": "e1", "kind": "note|map|chest", "message": "text", "author": "name"}, ...]}
//   curated.json   the curated messages file ({"messages": ["text", ...]}), served unchanged at GET /feed/buriedtreasures-messages.json
// Paths: GET /messages_random[?count=N], POST /message_read/{id}, GET /messages_targeted/{steamId},
//        GET /twitch_events/{code} (404 for an unknown code), POST /twitch_event_done/{code}/{id}.
// Answers are {"version": 1, "ids": [...], "messages": [...], "authors": [...]} (plus "kinds" for Twitch events).
// State lives in memory: reads are counted per message, a targeted note stays queued until it is reported read,
// a Twitch event is removed once reported done. Headers the mod sends are accepted and not checked.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: MessagesService PORT [DATA_FOLDER]");
    return 2;
}
var server = new MessagesServer(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"));
server.Run(port);
return 0;

public sealed record Note(string Id, string Message, string Author, string Kind);

public sealed class MessagesServer
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly List<Note> _messages;
    private readonly Dictionary<string, List<Note>> _targeted, _twitch;
    private readonly byte[] _curated;
    private readonly Random _random = new();

    public Dictionary<string, int> Reads { get; } = new();

    public MessagesServer(string folder)
    {
        T Load<T>(string name) where T : new()
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T() : new T();
        }
        _messages = Load<List<Note>>("messages.json");
        _targeted = Load<Dictionary<string, List<Note>>>("targeted.json");
        _twitch = new Dictionary<string, List<Note>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (code, events) in Load<Dictionary<string, List<Note>>>("twitch.json")) _twitch[Code(code)] = events;
        var curated = Path.Combine(folder, "curated.json");
        _curated = File.Exists(curated) ? File.ReadAllBytes(curated) : null;
        Console.WriteLine($"[MessagesService] {_messages.Count} message(s), {_targeted.Count} Steam id(s) with notes, " +
                          $"{_twitch.Count} Twitch code(s), curated file {(_curated != null ? "present" : "absent")} in {Path.GetFullPath(folder)}");
    }

    public void Run(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"[MessagesService] listening on http://127.0.0.1:{port}/");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    // One request per connection: the request line and headers (any header is accepted), a body skipped, one answer.
    private void Serve(TcpClient client)
    {
        using (client)
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var request = (reader.ReadLine() ?? "").Split(' ');
            var length = 0;
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
            reader.ReadBlock(new char[length], 0, length);
            if (request.Length < 2) return;
            var target = new Uri(new Uri("http://127.0.0.1/"), request[1]);
            var count = target.Query.TrimStart('?').Split('&').FirstOrDefault(q => q.StartsWith("count="))?.Substring(6);
            (int Status, byte[] Body) answer;
            lock (this) answer = Handle(request[0], target.AbsolutePath, count);
            Console.WriteLine($"[MessagesService] {request[0]} {request[1]} -> {answer.Status}");
            var head = $"HTTP/1.1 {answer.Status} {(answer.Status == 200 ? "OK" : "Not Found")}\r\nContent-Type: application/json\r\n" +
                       $"Content-Length: {answer.Body.Length}\r\nConnection: close\r\n\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head));
            stream.Write(answer.Body);
        }
        catch (Exception e) { Console.WriteLine($"[MessagesService] {e.Message}"); }
    }

    public (int Status, byte[] Body) Handle(string method, string path, string count)
    {
        var parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        switch (method, parts[0], parts.Length)
        {
            case ("GET", "messages_random", 1):
                var n = Math.Min(int.TryParse(count, out var c) && c > 0 ? c : 10, _messages.Count);
                return Ok(Payload(_messages.OrderBy(_ => _random.Next()).Take(n).ToList(), false));
            case ("POST", "message_read", 2):
                var id = parts[1];
                var player = _targeted.Values.FirstOrDefault(notes => notes.Any(m => m.Id == id));
                if (player == null && _messages.All(m => m.Id != id)) return (404, Json(new { error = "unknown message" }));
                player?.RemoveAll(m => m.Id == id);
                Reads[id] = Reads.GetValueOrDefault(id) + 1;
                return Ok(new { id, reads = Reads[id] });
            case ("GET", "messages_targeted", 2):
                return Ok(Payload(_targeted.GetValueOrDefault(parts[1]) ?? new List<Note>(), false));
            case ("GET", "twitch_events", 2):
                return _twitch.TryGetValue(Code(parts[1]), out var events) ? Ok(Payload(events, true)) : (404, Json(new { error = "unknown link code" }));
            case ("POST", "twitch_event_done", 3):
                return _twitch.TryGetValue(Code(parts[1]), out var pending) && pending.RemoveAll(e => e.Id == parts[2]) > 0
                    ? Ok(new { id = parts[2], done = true }) : (404, Json(new { error = "unknown event" }));
            case ("GET", "feed", 2) when parts[1] == "buriedtreasures-messages.json" && _curated != null:
                return (200, _curated);
            default:
                return (404, Json(new { error = "not found" }));
        }
    }

    private static string Code(string code) => code.Replace("-", "").Replace(" ", "").Trim();

    private static object Payload(List<Note> notes, bool kinds) => kinds
        ? new { version = 1, ids = notes.Select(m => m.Id), kinds = notes.Select(m => m.Kind), messages = notes.Select(m => m.Message ?? ""), authors = notes.Select(m => m.Author ?? "") }
        : new { version = 1, ids = notes.Select(m => m.Id), messages = notes.Select(m => m.Message ?? ""), authors = notes.Select(m => m.Author ?? "") };

    private static (int, byte[]) Ok(object value) => (200, Json(value));
    private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
}
