using System.Globalization;
using UnityEngine;

namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// The words of a note that quotes where an island lies.
/// </summary>
internal static class IslandCoordinateMessages
{
    // {0} is the island's name, {1} and {2} its world x and z in whole metres, as the map grid counts them.
    private static readonly string[] Lines =
    {
        "Land ho! {0} lies at x {1}, z {2}. Sail there before anyone else reads this.",
        "I found {0} at x {1}, z {2}, and nobody believes me. Go and see for yourself.",
        "If the sea takes me, tell them {0} is real: x {1}, z {2}.",
    };

    public static string Write(string islandName, Vector3 target) =>
        string.Format(CultureInfo.InvariantCulture, Lines[Random.Range(0, Lines.Length)],
            string.IsNullOrEmpty(islandName) ? "an unnamed island" : islandName,
            Mathf.RoundToInt(target.x), Mathf.RoundToInt(target.z));
}
