/*
 * Raises the highest unlocked island number, and only on the server. It returns true only when the
 * number actually grew, and logs why otherwise.
 */
namespace BuriedTreasures.Islands;

internal static class IslandUnlock
{
    public const byte MaxIslandNumber = 255;

    public static bool Raise(byte islandNumber)
    {
        var manager = OnlineIslandManager.Instance;
        if (manager == null || !manager.IsServerInitialized)
        {
            Plugin.Log.LogWarning($"[Islands] Can't unlock island {islandNumber}: not the host, or no island manager yet.");
            return false;
        }

        var current = OnlineIslandManager.MaxIslandUnlocked;
        // Unlocked islands are reported as the range 1 to current. With current 3, asking for 2 or
        // 3 changes nothing, while asking for 5 calls UnlockIsland(5).
        if (islandNumber <= current)
        {
            Plugin.Log.LogDebug($"[Islands] Island {islandNumber} was already known (islands 1-{current}).");
            return false;
        }

        manager.UnlockIsland(islandNumber);
        Plugin.Log.LogInfo($"[Islands] Unlocked island {islandNumber} (was 1-{current}).");
        return true;
    }
}
