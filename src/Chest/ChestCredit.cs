/*
 * Remembers the last player recorded against each object id. Take returns that player once and
 * forgets it, so a second Take for the same id gives null.
 */
using System.Collections.Generic;

namespace BuriedTreasures.Chest;

internal static class ChestCredit
{
    private static readonly Dictionary<int, Player> LastAttacker = new Dictionary<int, Player>();

    public static void Record(int objectId, Player player)
    {
        // A null player is ignored, so the earlier attacker keeps the credit.
        if (player != null)
        {
            LastAttacker[objectId] = player;
        }
    }

    public static Player? Take(int objectId)
    {
        LastAttacker.TryGetValue(objectId, out var player);
        LastAttacker.Remove(objectId);
        return player;
    }

    public static void ClearAll() => LastAttacker.Clear();
}
