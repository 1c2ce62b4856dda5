/*
 * Keeps a map from setting key to raw text, filled from a JSON file cached on disk or fetched from
 * a content host, and hands values out converted and clamped. LoadCache fills the map at startup
 * from the cache. The Fetch coroutine then asks the host, and on a reply that parses it swaps in
 * the new map, saves the reply text as the new cache and raises Changed. Both sources go through
 * TryParse, which reads the text with the nested JsonReader and keeps only the text-valued entries
 * of a top-level "settings" object. Use replaces the whole map, so a fetched file that leaves out
 * a key drops that key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BuriedTreasures.Memo.Messages;
using UnityEngine.Networking;

namespace BuriedTreasures;

/// <summary>
/// Values for settings, fetched from a content host and cached on this machine.
/// </summary>
internal static class CloudSettings
{
    private const string Tag = "[Cloud settings]";

    private const string Url = "https://contentfeed.example/buriedtreasures.config";

    /// <summary>
    /// Keys compare case-sensitively. Use swaps in a whole new dictionary, and nothing edits this
    /// one in place.
    /// </summary>
    private static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Only changes the wording of Fetch's fallback message, so a failed fetch can say whether
    /// cached values are still in use.
    /// </summary>
    private static bool _loaded;

    /// <summary>Raised after a fetched cloud config has been applied.</summary>
    public static event Action? Changed;

    private static string CachePath => Path.Combine(Paths.ConfigPath, "melrevo.howtofish.buriedtreasures.cloud.json");

    public static void LoadCache()
    {
        // TryParse is handed over as the parser, and it always sets values before it returns true,
        // which backs the `!`.
        if (MessageFeed.TryLoadCache<Dictionary<string, string>>(CachePath, Tag, TryParse, out var values)) Use(values!, "the cache");
    }

    public static System.Collections.IEnumerator Fetch()
    {
        using var request = UnityWebRequest.Get(Url);
        request.timeout = 10; // a game someone is playing must not wait a browser's minute for this

        // The coroutine waits here until the request completes or times out. The using disposes
        // the request when the coroutine ends.
        yield return request.SendWebRequest();

        string fallback = _loaded ? "the cached cloud settings" : "local settings only";
        // On a failed request nothing is applied, so whatever LoadCache put in place stays.
        if (!MessageFeed.TryReadBody(request, Tag, fallback, out string text)) yield break;

        // A reply that arrived but doesn't parse leaves both the current values and the cache file
        // untouched.
        if (!TryParse(text, out var values))
        {
            Plugin.Log.LogWarning($"{Tag} {Url} wasn't a cloud settings file; using {fallback}.");
            yield break;
        }
        // The cache is written only after the text parsed, so a bad reply never replaces a good
        // cache. Changed is raised last, so its handlers see the new values through Get.
        Use(values!, Url);
        MessageFeed.SaveCache(CachePath, Tag, text);
        Changed?.Invoke();
    }

    /// <summary>The raw text this machine has for a setting, or <c>null</c> if there is none.</summary>
    public static string? Get(string key) => key != null && _values.TryGetValue(key, out var v) ? v : null;

    /// <summary><see cref="Get"/>, converted like a config file and clamped to the setting's range. False when there is
    /// no value or it can't be converted.</summary>
    public static bool TryGet<T>(string key, AcceptableValueBase? range, out T value)
    {
        // Failure paths leave value at its default.
        value = default!;
        string? text = Get(key);
        if (text == null) return false;
        try
        {
            // Strings are passed through as they are. Other types go through BepInEx's .cfg
            // converter. With an int range of 0 to 10, for example, the text "15" converts to 15
            // and is clamped to 10.
            object converted = typeof(T) == typeof(string) ? text : TomlTypeConverter.ConvertToValue(text, typeof(T));
            value = (T)(range != null ? range.Clamp(converted) : converted);
            return true;
        }
        catch (Exception e)
        {
            // A bad conversion or cast costs only this one setting. The caller sees false and
            // keeps its own value.
            Plugin.Log.LogWarning($"{Tag} \"{text}\" isn't a valid {typeof(T).Name} for {key}; ignoring it. {e.Message}");
            return false;
        }
    }

    private static void Use(Dictionary<string, string> values, string source)
    {
        // Replaces rather than merges: a key missing from the new source stops existing here.
        _values = values;
        _loaded = true;
        Plugin.Log.LogInfo(values.Count == 0
            ? $"{Tag} None set by {source}."
            : $"{Tag} {values.Count} from {source}: {string.Join(", ", values.Keys)}.");
    }

    private static bool TryParse(string json, out Dictionary<string, string>? values)
    {
        values = null;
        try
        {
            // The document must be an object; an array or a bare value rejects the file.
            if (new JsonReader(json).ReadDocument() is not Dictionary<string, object?> root) return false;
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            // A file with no "settings" key is valid and clears every value, since Use then gets
            // an empty map.
            if (!root.TryGetValue("settings", out var settings)) return true; // nothing set

            // A "settings" value that isn't an object rejects the whole file, not just that part.
            if (settings is not Dictionary<string, object?> entries) return false;
            foreach (var e in entries)
            {
                // JsonReader returns numbers and true/false as text, so they pass here; null,
                // objects and arrays are skipped. For example, {"settings":{"A":3,"B":null}} keeps
                // A as "3" and drops B.
                if (e.Value is string s) values[e.Key] = s;
                else Plugin.Log.LogWarning($"{Tag} {e.Key} isn't text, a number or true/false; ignoring it.");
            }
            return true;
        }
        catch (FormatException e)
        {
            Plugin.Log.LogWarning($"{Tag} couldn't read the JSON ({e.Message}).");
            return false;
        }
    }

    /// <summary>A small, strict JSON reader: objects, arrays, strings, numbers, true/false/null. Numbers and true/false come
    /// back as their text; anything else malformed throws a <see cref="FormatException"/>.</summary>
    private sealed class JsonReader
    {
        private readonly string _json;
        /// <summary>
        /// The cursor: each Read method starts reading at it and leaves it just past what it
        /// consumed.
        /// </summary>
        private int _pos;

        /// <summary>
        /// Null is read as empty text, which ReadDocument then rejects as an unexpected end.
        /// </summary>
        public JsonReader(string json) => _json = json ?? string.Empty;

        public object? ReadDocument()
        {
            object? value = ReadValue();
            SkipWhitespace();
            // Rejects anything after the first value, such as "{} {}".
            if (_pos != _json.Length) throw Error("trailing characters");
            return value;
        }

        private object? ReadValue()
        {
            SkipWhitespace();
            if (_pos >= _json.Length) throw Error("unexpected end");
            // The first character picks the kind of value. Anything unlisted falls to ReadNumber,
            // which throws if it isn't a number character.
            switch (_json[_pos])
            {
                case '{': return ReadObject();
                case '[': return ReadArray();
                case '"': return ReadString();
                // true and false come back as their words, the same as numbers, so TryParse keeps
                // them as text.
                case 't': return ReadLiteral("true", "true");
                case 'f': return ReadLiteral("false", "false");
                case 'n': return ReadLiteral("null", null);
                default: return ReadNumber();
            }
        }

        private Dictionary<string, object?> ReadObject()
        {
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Steps past the '{' that ReadValue saw.
            _pos++;
            if (TryConsume('}')) return result;
            do
            {
                SkipWhitespace();
                // ReadString demands a quote here, so a trailing comma as in {"a":1,} fails with
                // "expected a string".
                string name = ReadString();
                Expect(':');
                // If a key appears twice, the later value wins.
                result[name] = ReadValue();
            } while (TryConsume(','));
            Expect('}');
            return result;
        }

        private List<object?> ReadArray()
        {
            var result = new List<object?>();
            _pos++;
            if (TryConsume(']')) return result;
            // A trailing comma as in [1,] fails because ReadValue reaches ']' and ReadNumber
            // rejects it.
            do result.Add(ReadValue()); while (TryConsume(','));
            Expect(']');
            return result;
        }

        private string ReadString()
        {
            if (_pos >= _json.Length || _json[_pos] != '"') throw Error("expected a string");
            _pos++;
            var sb = new StringBuilder();
            while (_pos < _json.Length)
            {
                char c = _json[_pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and reports an unterminated string.
                if (_pos >= _json.Length) break;
                c = _json[_pos++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (_pos + 4 > _json.Length) throw Error("bad \\u escape");
                        // Takes exactly four hex digits; int.Parse throws FormatException on bad
                        // ones, which TryParse catches.
                        sb.Append((char)int.Parse(_json.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _pos += 4;
                        break;
                    // Any other escaped character, known or not, is taken as itself.
                    default: sb.Append(c); break; // \" \\ \/ and anything else, taken as itself
                }
            }
            throw Error("unterminated string");
        }

        private string? ReadLiteral(string word, string? value)
        {
            // The word must match at the cursor. A prefix match such as "trueX" reads true here
            // and fails later on the leftover 'X'.
            if (string.CompareOrdinal(_json, _pos, word, 0, word.Length) != 0) throw Error("unexpected token");
            _pos += word.Length;
            return value;
        }

        private string ReadNumber()
        {
            int start = _pos;
            while (_pos < _json.Length && "+-0123456789.eE".IndexOf(_json[_pos]) >= 0) _pos++;
            if (_pos == start) throw Error("unexpected character");
            return _json.Substring(start, _pos - start); // TomlTypeConverter takes the text, and is what reads the number elsewhere
        }

        private bool TryConsume(char c)
        {
            SkipWhitespace();
            if (_pos < _json.Length && _json[_pos] == c) { _pos++; return true; }
            return false;
        }

        private void Expect(char c)
        {
            if (!TryConsume(c)) throw Error($"expected '{c}'");
        }

        private void SkipWhitespace()
        {
            while (_pos < _json.Length && char.IsWhiteSpace(_json[_pos])) _pos++;
        }

        /// <summary>
        /// The position given is the cursor where reading stopped.
        /// </summary>
        private FormatException Error(string what) => new FormatException($"{what} at character {_pos}");
    }
}
