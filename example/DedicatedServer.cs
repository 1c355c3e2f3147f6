// The host example: does the host's part, and no more, over the stand-ins in stubs/. It loads the
// plug-in as BepInEx does, starts a dedicated-server world, places objects and drives frames.
using System.Linq;
using ChunkLoader;
using UnityEngine;
using UnityEngine.Rendering;

public static class DedicatedServer
{
    public const string Spawner = "Spawner_GreydwarfNest";
    // A player who has left: the owner of the saved spawners, with no peer.
    public const long LeftPlayer = 4711;
    public const float FrameSeconds = 0.1f;
    // No player is near the world's objects: the reference position is far from them.
    public static readonly Vector3 Far = new Vector3(5000f, 0f, 5000f);

    // BepInEx: a GameObject with the plug-in added; its Awake reads the config file.
    public static GameObject LoadPlugin()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    // A world with no graphics device; ZNetScene announces the vanilla prefabs.
    public static GameObject StartWorld(bool server = true)
    {
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        GameObject world = new GameObject("_NetSceneRoot");
        ZNet net = world.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_referencePosition = Far;
        world.AddComponent<ZoneSystem>();
        world.AddComponent<ZNetScene>();
        return world;
    }

    // As building it does: an instance of the registered prefab.
    public static GameObject PlaceLoader(float x, float z) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(Plugin.PiecePrefabName), new Vector3(x, 0f, z), Quaternion.identity);

    // A saved object with no instance yet.
    public static ZDO SaveObject(string prefab, float x, float z, long owner = LeftPlayer, bool persistent = true)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab);
        zdo.SetOwner(owner);
        zdo.Persistent = persistent;
        return zdo;
    }

    public static void Run(float seconds)
    {
        for (int i = 0; i < (int)(seconds / FrameSeconds + 0.5f); i++)
            Engine.Frame(FrameSeconds);
    }

    // The world closes for one frame, then the plug-in is destroyed, as the game does on quit.
    public static void Stop(GameObject world, GameObject plugin)
    {
        Object.Destroy(world);
        Engine.Frame(FrameSeconds);
        Object.Destroy(plugin);
    }

    public static string GameZones() =>
        string.Join(" ", ZoneSystem.instance.m_zones.Keys.OrderBy(z => z.y).ThenBy(z => z.x).Select(z => $"{z.x},{z.y}"));
}
