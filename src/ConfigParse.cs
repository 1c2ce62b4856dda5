/*
 * Parses config strings into vectors using the invariant culture, so "1.5, 2, 3" reads the same
 * under any locale. Malformed text logs a warning naming the setting and falls back to a default.
 */
using System.Globalization;
using BuriedTreasures.Models;
using UnityEngine;

namespace BuriedTreasures;

internal static class ConfigParse
{
    public static Vector3 ReadVector3(string value, string label)
    {
        // A null value becomes one empty part, which fails the three-part check and falls through
        // to the warning.
        var parts = (value ?? string.Empty).Split(',');
        if (parts.Length == 3 && TryFloat(parts[0], out var x) && TryFloat(parts[1], out var y) && TryFloat(parts[2], out var z))
        {
            return new Vector3(x, y, z);
        }

        Warn(label, value, "x, y, z", "0, 0, 0");
        return Vector3.zero;
    }

    public static Vector2 ReadCell(string value, string label, Vector2 fallback)
    {
        // A blank cell quietly means "use the default", with no warning.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var parts = value.Split(',');
        if (parts.Length == 2 && TryInt(parts[0], out var column) && TryInt(parts[1], out var row))
        {
            return Palette.Uv(column, row);
        }

        Warn(label, value, "column, row", "the default colour");
        return fallback;
    }

    /// <summary>
    /// Trimming lets the spaces after commas through, so " 2" parses as 2.
    /// </summary>
    private static bool TryFloat(string s, out float value) =>
        float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static bool TryInt(string s, out int value) =>
        int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static void Warn(string label, string value, string expected, string fallbackDescription) =>
        Plugin.Log.LogWarning($"{label} = \"{value}\" isn't \"{expected}\"; using {fallbackDescription}.");
}
