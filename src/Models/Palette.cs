using UnityEngine;

namespace BuriedTreasures.Models;

/// <summary>
/// The 32x32 color atlas: one color per cell, sampled at cell centers by
/// uv = ((col + 0.5)/32, 1 - (row + 0.5)/32).
/// </summary>
internal static class Palette
{
    /// <summary>
    /// Example: cell (31, 21) gives u = 31.5/32 ≈ 0.984 and v = 1 - 21.5/32 ≈ 0.328; row 0 is the
    /// top row.
    /// </summary>
    public static Vector2 Uv(int column, int row)
        => new((column + 0.5f) / 32f, 1f - (row + 0.5f) / 32f);

    public static readonly Vector2 Wood = Uv(31, 21);
    public static readonly Vector2 Parchment = Uv(31, 17);
    public static readonly Vector2 Ink = Uv(31, 24);
    public static readonly Vector2 DarkInk = Uv(31, 22);
    public static readonly Vector2 MarkRed = Uv(0, 1);
    public static readonly Vector2 MarkGreen = Uv(11, 1);
    public static readonly Vector2 PlayerBlue = Uv(19, 1);
    public static readonly Vector2 Brass = Uv(7, 9);
    public static readonly Vector2 Gold = Uv(7, 8);
    public static readonly Vector2 Glass = Uv(14, 9);
}
