// Stand-in for the game Valheim (assembly_valheim), which can't be had here: only the members that
// the plug-in, its own classes and the host example call. Objects are ZDOs kept by ZDOMan, zones
// load while poked, ZNetScene creates the instances of the objects near the reference position,
// and spawners spawn only on their owner with a player in range. Nothing is networked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public record struct Vector2i(int x, int y);

public record struct Vector2s(short x, short y)
{
    public Vector2s(Vector2i v) : this((short)v.x, (short)v.y) { }
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    /// <summary>
    /// Only the one token this code looks up is known, while the game loads full translation tables
    /// for every key.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { ["piece_guardstone"] = "Ward" };

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}

// Ordered by creation: older first.
public readonly record struct ZDOID(long UserID, uint ID) : IComparable<ZDOID>
{
    public int CompareTo(ZDOID other) => ID != other.ID ? ID.CompareTo(other.ID) : UserID.CompareTo(other.UserID);
}

public class ZDO
{
    public ZDOID m_uid;
    internal string m_prefab;
    internal Vector3 m_position;
    internal bool m_valid = true;
    private long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public bool Persistent { get; set; }
    public Vector3 GetPosition() => m_position;
    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetInt(string name) => m_ints.TryGetValue(name, out int v) ? v : 0;
    public void Set(string name, int value) => m_ints[name] = value;
}

public class ZDOMan
{
    private const int SliceSize = 8;

    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
        s_sessionID = Random.Shared.NextInt64(1, long.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_position = position, m_prefab = prefab };
        zdo.SetOwner(s_sessionID);
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo);
    }

    public void FindObjects(Vector2i zone, List<ZDO> objects) =>
        objects.AddRange(m_objects.Where(z => ZoneSystem.GetZone(z.m_position) == zone));

    // Each call examines one slice from index on; true once the whole set is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        zdos.AddRange(m_objects.Skip(index).Take(SliceSize).Where(z => z.m_prefab == prefab));
        index += SliceSize;
        return index >= m_objects.Count;
    }
}

public class ZNetPeer { public long m_uid; public Vector3 m_refPos; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public Vector3 m_referencePosition;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void OnDestroy()
    {
        instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

public class ZoneSystem : MonoBehaviour
{
    public const int c_ZoneSize = 64;
    private const float c_ZoneTTL = 4f;

    public static ZoneSystem instance;
    public int m_activeArea = 2;
    // The loaded zones, with the time each was last poked; an unpoked zone unloads after c_ZoneTTL.
    public readonly Dictionary<Vector2s, float> m_zones = new Dictionary<Vector2s, float>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    private void Update()
    {
        foreach (Vector2s zone in m_zones.Where(z => Time.time - z.Value > c_ZoneTTL).Select(z => z.Key).ToList())
            m_zones.Remove(zone);
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + c_ZoneSize / 2) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2) / c_ZoneSize));

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);

    // Creates a zone that is not loaded and returns true; else renews it and returns false.
    private bool PokeLocalZone(Vector2s zone)
    {
        bool created = !m_zones.ContainsKey(zone);
        m_zones[zone] = Time.time;
        return created;
    }

    internal static bool Near(Vector2i a, Vector2i b) =>
        Math.Abs(a.x - b.x) <= instance.m_activeArea && Math.Abs(a.y - b.y) <= instance.m_activeArea;
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public bool m_persistent;
    private ZDO m_zdo;

    // Takes the ZDO that ZNetScene hands it when re-creating a saved object, else makes one.
    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", ""));
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    private readonly List<ZDO> m_near = new List<ZDO>();
    private readonly List<ZDO> m_distant = new List<ZDO>();
    private GameObject m_holder;

    private void Awake()
    {
        instance = this;
        m_holder = new GameObject("Prefabs");
        m_holder.SetActive(false);
        m_holder.transform.parent = transform;
        MakeWard();
        Prefab("Spawner_GreydwarfNest").AddComponent<SpawnArea>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject p) ? p : null;

    internal void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name] = prefab;

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;

    private void Update()
    {
        m_near.Clear();
        Vector2i center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        int area = ZoneSystem.instance.m_activeArea;
        for (int y = center.y - area; y <= center.y + area; y++)
            for (int x = center.x - area; x <= center.x + area; x++)
                ZDOMan.instance.FindObjects(new Vector2i(x, y), m_near);
        // m_distant is never filled in this stub, so only objects in the active area get
        // instances, unlike the game, which also creates certain objects in a wider distant area.
        CreateObjects(m_near, m_distant);
        HashSet<ZDO> kept = new HashSet<ZDO>(m_near);
        foreach (ZNetView view in m_instances.Where(i => !kept.Contains(i.Key)).Select(i => i.Value).ToList())
            Destroy(view.gameObject);
    }

    // Instantiates the objects that have no instance yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
        {
            GameObject prefab = GetPrefab(zdo.m_prefab);
            if (prefab == null || m_instances.ContainsKey(zdo))
                continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.m_position, Quaternion.identity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool OutsideActiveArea(Vector3 point) =>
        !ZoneSystem.Near(ZoneSystem.GetZone(point), ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()));

    private GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.parent = m_holder.transform;
        prefab.AddComponent<ZNetView>().m_persistent = true;
        m_namedPrefabs[name] = prefab;
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    // The ward, built like the game's from plain placeholders.
    private void MakeWard()
    {
        GameObject ward = Prefab("guard_stone");
        ward.AddComponent<Piece>().m_name = "$piece_guardstone";
        ward.AddComponent<Collider>();
        PrivateArea area = ward.AddComponent<PrivateArea>();
        Color amber = new Color(1f, 0.55f, 0.1f);
        Texture2D glowMap = new Texture2D(2, 1, TextureFormat.RGBA32, false) { name = "guardstone_glow" };
        glowMap.SetPixels32(new Color32[] { amber, new Color(0.2f, 0.2f, 0.2f) });
        Material stone = new Material("_Color", "_EmissionColor", "_EmissionMap") { name = "guardstone" };
        stone.SetColor("_Color", new Color(0.5f, 0.48f, 0.46f));
        stone.SetColor("_EmissionColor", new Color(2f, 1.1f, 0.2f));
        stone.SetTexture("_EmissionMap", glowMap);
        area.m_model = Child(ward, "new").AddComponent<MeshRenderer>();
        area.m_model.sharedMaterials = new[] { stone };
        area.m_enabledEffect = Child(ward, "WayEffect");
        area.m_enabledEffect.AddComponent<Light>().color = amber;
        ParticleSystem.MainModule sparks = area.m_enabledEffect.AddComponent<ParticleSystem>().main;
        sparks.startColor = new ParticleSystem.MinMaxGradient(amber);
        Material spark = new Material("_TintColor", "_MainTex") { name = "spark" };
        spark.SetColor("_TintColor", amber);
        spark.SetTexture("_MainTex", glowMap);
        area.m_enabledEffect.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { spark };
        area.m_areaMarker = Child(ward, "AreaMarker").AddComponent<CircleProjector>();
        area.m_areaMarker.m_radius = 32f;
        GameObject playerBase = Child(ward, "PlayerBase");
        playerBase.AddComponent<EffectArea>();
        playerBase.AddComponent<Collider>().isTrigger = true;
    }
}

public class Piece : MonoBehaviour { public string m_name, m_description; }
public class EffectArea : MonoBehaviour { }
public class CircleProjector : MonoBehaviour { public float m_radius = 5f; }

public class PrivateArea : MonoBehaviour
{
    public MeshRenderer m_model;
    public GameObject m_enabledEffect;
    public CircleProjector m_areaMarker;
}

public class Player : MonoBehaviour
{
    private static readonly List<Player> s_players = new List<Player>();

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPlayerInRange(Vector3 point, float range) =>
        s_players.Exists(p => Vector3.Distance(p.transform.position, point) <= range);
}

// Both spawners run from their Update on the owner of their ZDO only, and spawn only with a player
// in range; the ZDO counts the spawns as "spawned".
public class SpawnArea : MonoBehaviour
{
    public float m_triggerDistance = 40f, m_spawnIntervalSec = 2f;
    private float m_timer;

    private void Update()
    {
        if (Spawning.Due(this, ref m_timer, m_spawnIntervalSec))
            UpdateSpawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawn() => Spawning.Spawn(this, m_triggerDistance);
}

public class CreatureSpawner : MonoBehaviour
{
    public float m_triggerDistance = 60f, m_spawnIntervalSec = 6f;
    private float m_timer;

    private void Update()
    {
        if (Spawning.Due(this, ref m_timer, m_spawnIntervalSec))
            UpdateSpawner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner() => Spawning.Spawn(this, m_triggerDistance);
}

internal static class Spawning
{
    public static bool Due(Component spawner, ref float timer, float interval)
    {
        ZNetView view = spawner.GetComponent<ZNetView>();
        if (!view.IsValid() || !view.IsOwner() || (timer += Time.deltaTime) < interval)
            return false;
        timer = 0f;
        return true;
    }

    public static void Spawn(Component spawner, float range)
    {
        // The game's spawners instantiate creatures; this stub only raises the ZDO's "spawned"
        // count.
        ZDO zdo = spawner.GetComponent<ZNetView>().GetZDO();
        if (Player.IsPlayerInRange(spawner.transform.position, range))
            zdo.Set("spawned", zdo.GetInt("spawned") + 1);
    }
}
