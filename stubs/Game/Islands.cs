// Stand-in for the game: islands (IslandManager and its IslandInfo zones, the loaded Island, OnlineIslandManager's unlocks).
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class IslandManager : MonoBehaviour
{
    private static IslandManager _instance;
    [SerializeField] internal IslandInfo[] _islandInfos = new IslandInfo[0];

    public static IslandManager Instance => _instance;
    public static IslandInfo[] IslandInfos => _instance != null ? _instance._islandInfos : new IslandInfo[0];

    private void Awake() => _instance = this;
}

// One native island: its enterable zone (`_spawnPosition`, a trigger sphere at the island's centre) and where it used to be.
public class IslandInfo : MonoBehaviour
{
    [SerializeField] internal GameObject _spawnPosition;
    public byte IslandNumber;
    public string SceneName;
    public Vector3 ArchivedIslandPosition;

    public Vector3 SpawnPosition => _spawnPosition != null ? _spawnPosition.transform.position : ArchivedIslandPosition;
}

// The root of a loaded island scene; the last one loaded is the current island.
public class Island : MonoBehaviour
{
    public static Island CurIsland { get; private set; }

    private void Awake() => CurIsland = this;

    private void OnDestroy()
    {
        if (CurIsland != this) return;
        CurIsland = null;
        foreach (var other in FindObjectsByType<Island>(FindObjectsSortMode.None))
            if (other != this) CurIsland = other;
    }
}

public class OnlineIslandManager : NetworkBehaviour
{
    public static OnlineIslandManager Instance { get; private set; }
    // Islands 1..value are unlocked.
    public SyncVar<byte> _maxIslandUnlocked = new SyncVar<byte>(2);

    public static byte MaxIslandUnlocked => Instance != null ? Instance._maxIslandUnlocked.Value : (byte)0;

    private void Awake() => Instance = this;

    // Server: unlocks islands up to `island`.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockIsland(byte island)
    {
        if (!IsServerInitialized || island <= _maxIslandUnlocked.Value) return;
        _maxIslandUnlocked.Value = island;
        Debug.Log($"[Game] Island {island} unlocked.");
    }
}
