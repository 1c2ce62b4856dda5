using BepInEx.Configuration;

namespace BuriedTreasures;

/// <summary>One setting: a default value and a current value.</summary>
/// <remarks>
/// <para>The current value comes from one of two places. <b>Unbound</b>, the value was fixed when the setting was defined
/// (<see cref="Setting{T}(T)"/>) and lives here. <b>Bound</b>, it is a BepInEx
/// <see cref="ConfigEntry{T}"/>, a live view of the <c>.cfg</c> file (the <see cref="Entry"/> constructor), and the file is
/// where it lives.</para>
/// </remarks>
internal class Setting<T> : ICloudSetting
{
    private readonly ConfigEntry<T>? _entry;
    private readonly T _fixedValue;
    private T _unboundValue;

    /// <summary>Not configurable: <paramref name="fixedValue"/> unless the cloud config sets another value.</summary>
    public Setting(T fixedValue)
    {
        _fixedValue = fixedValue;
        _unboundValue = fixedValue;
    }

    /// <param name="entry">
    ///   A <c>.cfg</c> entry to read from. Its description's acceptable values, if any, are what a cloud value is
    ///   clamped to.
    /// </param>
    public Setting(ConfigEntry<T>? entry)
    {
        _entry = entry;
        // Default is the entry's declared default, not the value in the file. _unboundValue is
        // left unset here, and OwnValue never reads it while _entry is set.
        _fixedValue = (T)entry.DefaultValue!;
    }

    /// <summary>The entry in the <c>.cfg</c>, or <c>null</c> on an unbound setting.</summary>
    public ConfigEntry<T>? Entry => _entry;

    /// <summary>The value this setting had when it was defined.</summary>
    public T Default => _fixedValue;

    /// <summary>The current value.</summary>
    public virtual T Value => OwnValue;

    /// <summary>The current value of this setting alone.</summary>
    protected T OwnValue => _entry != null ? _entry.Value : _unboundValue;

    /// <summary>Applies the cloud config's value for <paramref name="key"/>. On an unbound setting, a missing value
    /// restores the default. Returns true when it changed the bound entry.</summary>
    public bool ApplyCloudValue(string key)
    {
        // Unbound settings pass no range, so their cloud value is converted but not clamped.
        bool found = CloudSettings.TryGet(key, _entry?.Description?.AcceptableValues, out T value);
        if (_entry == null)
        {
            // A key dropped from the cloud config puts the fixed value back on the next apply.
            _unboundValue = found ? value : _fixedValue;
            return false;
        }
        // A missing key leaves a bound entry's value as it is. An equal value is not rewritten or
        // logged.
        if (!found || Equals(_entry.Value, value)) return false;

        Plugin.Log.LogInfo($"[Settings] Cloud config sets {_entry.Definition} to {value}; it was {_entry.Value}.");
        _entry.Value = value;
        return true;
    }
}
