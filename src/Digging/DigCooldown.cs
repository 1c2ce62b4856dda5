/*
 * Limits dig attempts: Consume sets the next allowed time to now plus the configured seconds, and
 * Ready turns true once game time reaches it.
 */
using UnityEngine;

namespace BuriedTreasures.Digging;

internal static class DigCooldown
{
    private static float _nextAttemptTime;

    public static bool Ready => Time.time >= _nextAttemptTime;

    public static void Consume()
    {
        _nextAttemptTime = Time.time + Settings.Digging.CooldownSeconds.Value;
    }
}
