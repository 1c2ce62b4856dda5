// Stand-in for the game: a session's world (stand-in-only GameWorld): item prefabs, baits, the game and island scenes, the network and the players.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// <c>Build(port)</c> hosts a session (port 0: no listener) and <c>Join(address, port)</c> joins one in another
/// process; both load the "Game" scene (managers, island zones, particles, sea) and "Island1" additively, with
/// one player a connection standing on island 1. <c>Destroy()</c> leaves as the game does: network stopped (the
/// session's NetworkManager gone), menu loaded. Item ids: Map 1, Bass 2, Ground Bait 3, Dynamite 4, Shovel 5, Knife 6, Pistol 7, Rock 8, Sardine 10,
/// Trout 11, Pufferfish 12, Sharkling 20 and Eel King 21 (mini bosses).
/// </summary>
public static class GameWorld
{
    public const string GameScene = "Game", MenuScene = "Menu", CustomIslandScene = "CustomIsland";
    public const ulong SteamIdBase = 76561190000000000UL;
    public const float SeaLevel = 0f, CoastRadius = 60f, ZoneRadius = 150f;
    public static readonly Vector3[] IslandCenters =
        { new Vector3(0, 0, 0), new Vector3(1500, 0, 0), new Vector3(0, 0, 1500), new Vector3(1500, 0, 1500), new Vector3(3000, 0, 0) };
    public static readonly Vector3 CustomIslandCenter = new Vector3(-1500, 0, 0);
    // From an island's centre: where players stand (island 1), and the wooden dock's top (island 1).
    public static readonly Vector3 SpawnOffset = new Vector3(0, 0, 40), DockOffset = new Vector3(70, 1.35f, 0);

    private static readonly Vector3[] Origins = (Vector3[])IslandCenters.Clone();
    private static Transform _prefabs;
    private static Material _material;
    private static Player _playerPrefab;
    private static bool _registered;

    public static NetworkManager NetworkManager { get; private set; }
    public static Vector3 IslandOrigin(int number) => Origins[number - 1];
    public static Vector3 PlayerSpawn(int clientId = 0) => FeetAt(Origins[0] + SpawnOffset + new Vector3(2f * clientId, 0, 0));
    public static Vector3 DockTop => Origins[0] + DockOffset;

    public static void Build(ushort port = 0)
    {
        Prepare();
        NetworkManager.ServerManager.StartConnection(port);
        NetworkManager.ClientManager.StartConnection();
    }

    public static bool Join(string address, ushort port)
    {
        Prepare();
        return NetworkManager.ClientManager.StartConnection(address, port);
    }

    public static void Destroy()
    {
        var nm = NetworkManager;
        NetworkManager = null;
        if (nm != null)
        {
            if (nm.ClientManager.Started) nm.ClientManager.StopConnection();
            if (nm.ServerManager.Started) nm.ServerManager.StopConnection(true);
            Object.DestroyImmediate(nm.gameObject);
        }
        Player.LocalPlayer = null;
        SceneManager.LoadScene(MenuScene);
    }

    // (Re)loads a native island's scene additively, optionally moved to a new origin (its zone moves along).
    public static void LoadIsland(int number, Vector3? origin = null)
    {
        if (origin.HasValue)
        {
            Origins[number - 1] = origin.Value;
            var infos = IslandManager.IslandInfos;
            if (number <= infos.Length && infos[number - 1] != null) infos[number - 1]._spawnPosition.transform.position = origin.Value;
        }
        Reload("Island" + number);
    }

    public static void LoadCustomIsland() => Reload(CustomIslandScene);

    private static void Reload(string scene)
    {
        if (SceneManager.GetSceneByName(scene).isLoaded) SceneManager.UnloadSceneAsync(scene);
        SceneManager.LoadScene(scene, LoadSceneMode.Additive);
    }

    private static void Prepare()
    {
        // Leaving a running session shows the menu for a frame first, as the game does, so the end is seen.
        if (NetworkManager != null && (NetworkManager.IsServerStarted || NetworkManager.IsClientStarted)) { Destroy(); Engine.Frame(); }
        if (!_registered)
        {
            _registered = true;
            SceneManager.RegisterBuilder(MenuScene, _ => { });
            SceneManager.RegisterBuilder(GameScene, _ => BuildGameScene());
            for (int i = 1; i <= 5; i++) { int n = i; SceneManager.RegisterBuilder("Island" + n, _ => BuildIsland("Island" + n, Origins[n - 1], 1f, n == 1)); }
            SceneManager.RegisterBuilder(CustomIslandScene, _ => BuildIsland("CustomIsland", CustomIslandCenter, 1.6f, false));
        }
        if (GameInfo.Instance == null || _playerPrefab == null) MakeGame();
        if (NetworkManager == null) MakeNetworkManager();
        Array.Copy(IslandCenters, Origins, Origins.Length);
        SceneManager.LoadScene(GameScene);
        SceneManager.LoadScene("Island1", LoadSceneMode.Additive);
    }

    // ---- what lives from the game's start: prefabs, baits, GameInfo

    private static void MakeGame()
    {
        var holder = new GameObject("GamePrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        _prefabs = holder.transform;
        var palette = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Palette", filterMode = FilterMode.Point };
        var pixels = new Color32[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.HSVToRGB((i % 32) / 32f, 0.3f + 0.7f * (i / 32) / 31f, 0.9f);
        palette.SetPixels32(pixels);
        palette.Apply(false);
        _material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Items" };
        _material.SetTexture("_Colors", palette);

        var items = new List<Item>();
        T Add<T>(T item) where T : Item { items.Add(item); return item; }
        var map = Add(NewItem<Map>("Map", 1, new Vector3(0.3f, 0.2f, 0.02f), 0.5f, 40));
        var screen = new GameObject("Screen");
        screen.transform.SetParent(map.transform.Find("Model"), false);
        screen.transform.localPosition = new Vector3(0, 0, 0.011f);
        screen.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
        map._radar = screen.AddComponent<RadarUI>();
        var bass = Add(NewFish("Bass", 2, 1.5f, 20, true, BossType.None));
        var groundBait = Add(NewItem<GroundBait>("Ground Bait", 3, new Vector3(0.15f, 0.1f, 0.15f), 0.3f, 10));
        Add(NewItem<Explosive>("Dynamite", 4, new Vector3(0.05f, 0.05f, 0.25f), 0.3f, 30));
        Add(NewItem<Melee>("Shovel", 5, new Vector3(0.2f, 0.05f, 1.1f), 2f, 25));
        Add(NewItem<Melee>("Knife", 6, new Vector3(0.03f, 0.02f, 0.3f), 0.3f, 50));
        Add(NewItem<Weapon>("Pistol", 7, new Vector3(0.05f, 0.15f, 0.25f), 1f, 300));
        Add(NewItem<Item>("Rock", 8, new Vector3(0.2f, 0.15f, 0.2f), 3f, 1));
        var sardine = Add(NewFish("Sardine", 10, 0.3f, 5, true, BossType.None));
        var trout = Add(NewFish("Trout", 11, 2.5f, 30, true, BossType.None));
        var puffer = Add(NewFish("Pufferfish", 12, 1f, 15, false, BossType.None));
        var shark = Add(NewFish("Sharkling", 20, 40f, 400, false, BossType.MiniBoss));
        var eel = Add(NewFish("Eel King", 21, 30f, 300, false, BossType.MiniBoss));
        foreach (var fish in new[] { bass, sardine, trout, puffer, shark, eel }) Resources.Register("Items/Creatures/" + fish.name, fish);

        var baits = new List<BaitInfo>
        {
            Bait("Ground Bait Mix", null, groundBait._mesh, bass),
            Bait("Worm", "island 1", Box(new Vector3(0.1f, 0.02f, 0.02f), 1), bass, sardine),
            Bait("Shrimp", "island 1", Box(new Vector3(0.06f, 0.04f, 0.03f), 2), sardine, puffer),
            Bait("Squid", "island 2", Box(new Vector3(0.05f, 0.05f, 0.15f), 3), trout, bass),
            Bait("Glow Lure", "island 3", Box(new Vector3(0.04f, 0.04f, 0.1f), 4), trout, puffer),
            Bait("Crab", "island 4", Box(new Vector3(0.12f, 0.05f, 0.1f), 5), trout),
            Bait("Golden Lure", "island 5", Box(new Vector3(0.04f, 0.04f, 0.12f), 6), trout, bass),
            Bait("Shark Chum", "mini", Box(new Vector3(0.2f, 0.2f, 0.2f), 7), shark),
            Bait("Eel Trap", "mini", Box(new Vector3(0.3f, 0.2f, 0.2f), 8), eel),
        };
        groundBait._bait = baits[0];

        var info = new GameObject("GameInfo");
        info.SetActive(false);
        Object.DontDestroyOnLoad(info);
        var gameInfo = info.AddComponent<GameInfo>();
        gameInfo._items = items;
        gameInfo._baits = baits;
        var input = info.AddComponent<PlayerInput>();
        input.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        input.actions.Actions.Add(new InputAction("PlayerLeftClick", "Mouse_Left"));
        input.actions.Actions.Add(new InputAction("PlayerRightClick", "Mouse_Right"));
        input.actions.Actions.Add(new InputAction("Interact", "Keyboard_E"));
        gameInfo._input = input;
        info.SetActive(true);

        _playerPrefab = Player.Create("Player", 0, Vector3.zero, false);
        if (_playerPrefab.GetComponent<NetworkObject>() == null) _playerPrefab.gameObject.AddComponent<NetworkObject>();
        _playerPrefab.gameObject.AddComponent<WorldPlayer>();
        _playerPrefab.gameObject.SetActive(false);
        _playerPrefab.transform.SetParent(_prefabs, false);
        _playerPrefab.gameObject.SetActive(true);

    }

    // A NetworkManager a session (client ids count from 0), with the game's prefabs in its spawnable collection.
    private static void MakeNetworkManager()
    {
        var nmObject = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(nmObject);
        NetworkManager = nmObject.AddComponent<NetworkManager>();
        foreach (var item in GameInfoItems()) NetworkManager.SpawnablePrefabs.AddObject(item.GetComponent<NetworkObject>(), true);
        NetworkManager.SpawnablePrefabs.AddObject(_playerPrefab.GetComponent<NetworkObject>(), true);
        NetworkManager.ServerManager.OnRemoteConnectionState += (connection, args) =>
        {
            if (args.ConnectionState == RemoteConnectionState.Started) SpawnPlayer(connection);
        };
    }

    private static List<Item> GameInfoItems() => GameInfo.Instance._items;

    private static void SpawnPlayer(NetworkConnection connection)
    {
        var player = Object.Instantiate(_playerPrefab, PlayerSpawn(connection.ClientId), Quaternion.identity);
        NetworkManager.ServerManager.Spawn(player.gameObject, connection);
    }

    // An item prefab: NetworkObject, Rigidbody, its "Model" (mesh, renderer, world collider) and a pick-up trigger.
    private static T NewItem<T>(string name, byte id, Vector3 size, float weight, int worth) where T : Item
    {
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>().mass = weight;
        go.AddComponent<RigidbodySync>();
        var item = go.AddComponent<T>();
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        var mesh = Box(size, id);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        var world = model.AddComponent<BoxCollider>();
        world.size = size;
        var pickUp = go.AddComponent<BoxCollider>();
        pickUp.isTrigger = true;
        pickUp.size = size + Vector3.one * 0.1f;
        item._id = id;
        item._weight = weight;
        item._worth = worth;
        item._renderers = new List<Renderer> { renderer };
        item._skinRenderers = new List<Renderer> { renderer };
        item._worldColliders = new Collider[] { world };
        item._pickUpCollider = pickUp;
        item._mesh = mesh;
        return item;
    }

    // A fish: a body and a hinged tail with its own rigidbody; `shiny` gives it the object a drip fish shows.
    private static Fish NewFish(string name, byte id, float weight, int hp, bool shiny, BossType boss)
    {
        float scale = Mathf.Pow(weight, 1f / 3f);
        var fish = NewItem<Fish>(name, id, new Vector3(0.12f, 0.2f, 0.5f) * scale, weight, Mathf.RoundToInt(10 * weight));
        fish._maxHp = hp;
        fish._bossType = boss;
        var tail = new GameObject("Tail");
        tail.transform.SetParent(fish.transform, false);
        tail.transform.localPosition = new Vector3(0, 0, -0.3f * scale);
        var tailRig = tail.AddComponent<Rigidbody>();
        tailRig.mass = weight * 0.2f;
        var hinge = tail.AddComponent<HingeJoint>();
        hinge.connectedBody = fish.GetComponent<Rigidbody>();
        var tailCollider = tail.AddComponent<BoxCollider>();
        tailCollider.size = new Vector3(0.02f, 0.15f, 0.12f) * scale;
        var extra = tail.AddComponent<ItemExtraRigidbody>();
        extra.Rig = tailRig;
        fish._joints.Add(hinge);
        fish._extraRigs = new[] { extra };
        fish._worldColliders = new Collider[] { fish._worldColliders[0], tailCollider };
        fish.GetComponent<RigidbodySync>()._extraHinges = new[] { tailRig };
        if (shiny)
        {
            var sparkle = new GameObject("Shiny");
            sparkle.SetActive(false);
            sparkle.transform.SetParent(fish.transform, false);
            fish._enableOnShiny = sparkle;
        }
        return fish;
    }

    // A bait under Resources "Baits/<folder>/<name>" (none: only in GameInfo's list) catching the given fish.
    private static BaitInfo Bait(string name, string folder, Mesh mesh, params Item[] catches)
    {
        var bait = ScriptableObject.CreateInstance<BaitInfo>();
        bait.name = bait._name = name;
        bait.Mesh = mesh;
        foreach (var item in catches)
        {
            var fishable = ScriptableObject.CreateInstance<ItemInfo>();
            fishable.name = item.name;
            fishable.ItemToSpawn = item;
            bait.ItemWeights.Add(new ItemInfoWeight { Fishable = fishable, Weight = 1f });
        }
        if (folder != null) Resources.Register($"Baits/{folder}/{name}", bait);
        return bait;
    }

    // ---- scenes

    private static void BuildGameScene()
    {
        var managers = new GameObject("Managers");
        managers.AddComponent<ItemManager>();
        managers.AddComponent<SaveManager>();
        managers.AddComponent<BossManager>();
        managers.AddComponent<ExplosionManager>();
        managers.AddComponent<SurfaceManager>();
        new GameObject("Sea").AddComponent<WaterManager>()._seaLevel = SeaLevel;

        var networked = new GameObject("NetworkedManagers");
        networked.AddComponent<NetworkObject>();
        networked.AddComponent<Server>();
        networked.AddComponent<MoneyManager>();
        networked.AddComponent<OnlineIslandManager>();
        networked.AddComponent<ServerSettings>();

        var islands = new GameObject("Islands");
        var infos = new IslandInfo[IslandCenters.Length];
        for (int i = 0; i < infos.Length; i++)
        {
            var info = new GameObject("Island " + (i + 1)).AddComponent<IslandInfo>();
            info.transform.SetParent(islands.transform, false);
            info.IslandNumber = (byte)(i + 1);
            info.SceneName = "Island" + (i + 1);
            info.ArchivedIslandPosition = IslandCenters[i];
            var zone = new GameObject("SpawnPosition") { layer = 2 };
            zone.transform.SetParent(info.transform, false);
            zone.transform.position = Origins[i];
            var sphere = zone.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = ZoneRadius;
            info._spawnPosition = zone;
            infos[i] = info;
        }
        islands.AddComponent<IslandManager>()._islandInfos = infos;

        var particles = new GameObject("Particles").AddComponent<ParticleManager>();
        particles._particleHolder = new GameObject("ParticleHolder").transform;
        particles._particleHolder.SetParent(particles.transform, false);
        foreach (var effect in new[] { "Confetti", "Poof", "WaterSplash" })
        {
            var fx = new GameObject(effect);
            fx.transform.SetParent(particles._particleHolder, false);
            fx.AddComponent<ParticleSystem>();
            fx.AddComponent<ParticleSystemRenderer>().sharedMaterial = _material;
        }
    }

    // An island: the "Level"-tagged mesh ground (coast at CoastRadius, stretched along x) and, on island 1, a wooden dock.
    private static void BuildIsland(string name, Vector3 origin, float stretch, bool dock)
    {
        var root = new GameObject(name);
        root.transform.position = origin;
        root.AddComponent<Island>();
        float extent = CoastRadius * stretch + 24f;
        int cells = Mathf.CeilToInt(2f * extent / 8f);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int i = 0; i <= cells; i++)
            for (int j = 0; j <= cells; j++)
            {
                float x = -extent + 2f * extent * i / cells, z = -extent + 2f * extent * j / cells;
                float r2 = (x * x) / (CoastRadius * CoastRadius * stretch * stretch) + (z * z) / (CoastRadius * CoastRadius);
                vertices.Add(new Vector3(x, Mathf.Max(-6f, 4f * (1f - r2)), z));
            }
        for (int i = 0; i < cells; i++)
            for (int j = 0; j < cells; j++)
            {
                int a = i * (cells + 1) + j, b = a + 1, c = a + cells + 1, d = c + 1;
                triangles.AddRange(new[] { a, b, c, c, b, d });
            }
        var mesh = new Mesh { name = name + " Ground" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Surface(root.transform, "Ground", Vector3.zero, mesh, "Footstep_Sand_V");
        if (dock) Surface(root.transform, "Dock", DockOffset - new Vector3(0, 0.15f, 0), Box(new Vector3(24f, 0.3f, 3f), 9), "Footstep_Wood_V");
    }

    private static void Surface(Transform parent, string name, Vector3 localPosition, Mesh mesh, string stepSound)
    {
        var go = new GameObject(name) { tag = "Level", layer = GameInfo.GroundLayer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = _material;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        if (SurfaceManager.Instance != null) SurfaceManager.Instance.SetStepSound(go.transform, stepSound);
    }

    private static Vector3 FeetAt(Vector3 point)
    {
        var from = new Vector3(point.x, 100f, point.z);
        return Physics.Raycast(from, Vector3.down, out RaycastHit hit, 200f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
            ? hit.point : new Vector3(point.x, SeaLevel, point.z);
    }

    // A box centred on the origin, faces outward, every vertex on one palette cell.
    private static Mesh Box(Vector3 size, int cell)
    {
        var uv = new Vector2((cell % 32 + 0.5f) / 32f, (cell / 32 + 0.5f) / 32f);
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        Vector3 h = size * 0.5f;
        foreach (var (n, u, v) in new[]
        {
            (Vector3.right, Vector3.up, Vector3.forward), (Vector3.left, Vector3.forward, Vector3.up),
            (Vector3.up, Vector3.forward, Vector3.right), (Vector3.down, Vector3.right, Vector3.forward),
            (Vector3.forward, Vector3.right, Vector3.up), (Vector3.back, Vector3.up, Vector3.right),
        })
        {
            Vector3 c = Vector3.Scale(n, h), su = Vector3.Scale(u, h), sv = Vector3.Scale(v, h);
            int first = vertices.Count;
            vertices.AddRange(new[] { c - su - sv, c + su - sv, c + su + sv, c - su + sv });
            for (int k = 0; k < 4; k++) { normals.Add(n); uvs.Add(uv); }
            triangles.AddRange(new[] { first, first + 1, first + 3, first + 1, first + 2, first + 3 });
        }
        var mesh = new Mesh { name = "Box" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}

// Stand-in only: names a spawned player after its connection, and makes the owner's the local player.
internal sealed class WorldPlayer : NetworkBehaviour
{
    public override void OnStartNetwork()
    {
        var player = GetComponent<Player>();
        int client = Owner.ClientId;
        player.SteamID = GameWorld.SteamIdBase + (ulong)(client + 1);
        player.SteamName = "Player" + (client + 1);
        name = "Player " + player.SteamName;
    }

    public override void OnStartServer() => SaveManager.LoadPlayer(GetComponent<Player>());

    public override void OnStartClient()
    {
        if (IsOwner) Player.LocalPlayer = GetComponent<Player>();
    }
}
