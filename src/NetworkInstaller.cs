/*
 * A component that registers network serializers once on Awake. Every frame it drains the queued
 * server and client handlers on Unity's main thread, then watches for the game session ending.
 */
using BuriedTreasures.Bottle;
using BuriedTreasures.Burying;
using BuriedTreasures.Chest;
using BuriedTreasures.Loot;
using BuriedTreasures.Memo;
using BuriedTreasures.Twitch;
using FishNet;
using UnityEngine;

namespace BuriedTreasures;

/// <summary>
/// Registers serializers and pumps the handler queues from the main thread, and clears the session data at session end.
/// </summary>
internal sealed class NetworkInstaller : MonoBehaviour
{
    private bool _wasInSession;

    private void Awake()
    {
        SettingsSync.EnsureSerializers();
        MemoNetwork.EnsureSerializers();
        BuryNetwork.EnsureSerializers();
        DripAlert.EnsureSerializers();
    }

    private void Update()
    {
        MemoNetwork.PumpServerHandlers();
        BuryNetwork.PumpServerHandlers();
        SettingsSync.PumpClientHandlers();
        MemoNetwork.PumpClientHandlers();
        DripAlert.PumpClientHandlers();
        BuryNetwork.PumpClientHandlers();

        // A session counts as running while either side is started. The reset fires only on the
        // frame that goes from running to stopped.
        bool inSession = InstanceFinder.IsServerStarted || InstanceFinder.IsClientStarted;
        if (_wasInSession && !inSession)
            SessionReset.ClearAll();
        _wasInSession = inSession;
    }
}
