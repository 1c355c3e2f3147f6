/*
 * Each test runs one job of the plug-in on a started server and checks its effects through the
 * game's own objects. Start loads the plug-in, optionally with config text. PlaceLoader and
 * SaveObject put loaders and objects into the world. Engine.Frame and Run advance time, and the
 * assertions then read LoadedZones, ZoneSystem, ZDO owners and the log. Every test starts fresh,
 * so settings changed inside one test do not reach the next.
 */
using System.Linq;
using BepInEx.Configuration;
using ChunkLoader;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static ChunkLoader.LoaderRegistry;
using static DedicatedServer;
using Object = UnityEngine.Object;

// One test a job of ../shared/jobs.md, through the plug-in as it joins itself.
public class JobTests : ServerTest
{
    [Fact]
    public void Job01_StartBindsTheSettingsAndPatches()
    {
        // Enabled is left out of the text, so it must come back as its default, true. "00FF00"
        // must parse to pure green.
        Start("[General]\nLoadRadiusZones = 7\nMaxLoaders = 3\n[Visual]\nGlowColor = 00FF00\n");

        Assert.Equal((true, 3, 3, new Color(0f, 1f, 0f)), (Plugin.Enabled.Value, Plugin.LoadRadiusZones.Value, Plugin.MaxLoaders.Value, Plugin.GlowColor.Value));
        // Default values are checked separately, because the config text above overrides some of
        // the current values.
        Assert.Equal((1, 10, true, false), (Plugin.LoadRadiusZones.DefaultValue, Plugin.MaxLoaders.DefaultValue,
            Plugin.SimulatePlayerForSpawners.DefaultValue, Plugin.DebugLogging.DefaultValue));
        AcceptableValueRange<int> max = (AcceptableValueRange<int>)Plugin.MaxLoaders.Description.AcceptableValues;
        Assert.Equal((0, 100), (max.MinValue, max.MaxValue));
        Assert.Contains("1 zone = 64x64 m", Plugin.LoadRadiusZones.Description.Description);
        // The sorted names of every patched method must match exactly, so any added or dropped
        // patch fails here.
        Assert.Equal(new[] { "CreateObjects", "IsPlayerInRange", "OutsideActiveArea", "UpdateSpawn", "UpdateSpawner" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        Assert.Contains("ChunkLoader 1.0.5 loaded.", Log.ToString());
    }

    [Fact]
    public void Job02_ThePieceIsClonedFromTheWardAndRegistered()
    {
        Start();

        PieceConfig config = PieceManager.Instance.GetPiece(Plugin.PiecePrefabName).Config;
        Assert.Equal("Chunk Loader", ZNetScene.instance.GetPrefab(Plugin.PiecePrefabName).GetComponent<Piece>().m_name);
        Assert.Equal((PieceTables.Hammer, PieceCategories.Misc, CraftingStations.Workbench), (config.PieceTable, config.Category, config.CraftingStation));
        // Requirement order matters, since the sequence is compared pairwise.
        Assert.Equal(new[] { ("FineWood", 10), ("Wisp", 1) }, config.Requirements.Select(r => (r.Item, r.Amount)));
        // The game re-creates a saved loader from the registered prefab.
        ZDO saved = SaveObject(Plugin.PiecePrefabName, Far.x, Far.z);
        // A single frame is enough for the scene to instantiate the saved object from the
        // registered prefab, component included.
        Engine.Frame(FrameSeconds);
        Assert.NotNull(ZNetScene.instance.FindInstance(saved).GetComponent<ChunkLoaderComponent>());
    }

    [Fact]
    public void Job03_TheLoaderPrefabLosesTheWardAndTakesTheGlowColour()
    {
        Start();
        GameObject prefab = ZNetScene.instance.GetPrefab(Plugin.PiecePrefabName);
        double glow = Hue(Plugin.GlowColor.Value);

        Assert.Empty(prefab.GetComponentsInChildren<PrivateArea>(true));
        Assert.Empty(prefab.GetComponentsInChildren<EffectArea>(true));
        // Of the ward's colliders only one survives, and it is solid, not a trigger.
        Assert.False(prefab.GetComponentsInChildren<Collider>(true).Single().isTrigger);
        Light light = prefab.GetComponentsInChildren<Light>(true).Single();
        Assert.False(light.gameObject.activeSelf);
        // Hues are compared to two decimal places, because the shift is applied to colours of
        // differing brightness.
        Assert.Equal(glow, Hue(light.color), 2);
        Assert.Equal(glow, Hue(prefab.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color), 2);
        Material stone = prefab.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterials[0];
        Material spark = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)[0].sharedMaterials[0];
        // The stone's emission must equal the configured colour exactly, not just share its hue.
        Assert.Equal(Plugin.GlowColor.Value, stone.GetColor("_EmissionColor"));
        Assert.Equal(glow, Hue(spark.GetColor("_TintColor")), 2);
        // Without a graphics device the textures stay as they are.
        Assert.Equal("guardstone_glow", stone.GetTexture("_EmissionMap").name);
        Assert.Equal(96f, prefab.GetComponentsInChildren<CircleProjector>(true).Single().m_radius);

        // Configuring an already configured prefab a second time must not add a second loader
        // component or projector, and must not swap the material.
        ChunkLoaderPrefab.Configure(prefab, Plugin.GlowColor.Value);
        Assert.Single(prefab.GetComponents<ChunkLoaderComponent>());
        Assert.Single(prefab.GetComponentsInChildren<CircleProjector>(true));
        Assert.Same(stone, prefab.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterials[0]);
    }

    [Fact]
    public void Job04_TheHoverTextShowsNameStateAndArea()
    {
        Start();
        Hoverable hover = PlaceLoader(0f, 0f).GetComponent<Hoverable>();

        Assert.Equal("Chunk Loader", hover.GetHoverName());
        Assert.Contains("Active", hover.GetHoverText());
        // With the default radius of 1 zone the area is 1+1+1 = 3 zones across, and 3 × 64 m = 192
        // m.
        Assert.Contains("192x192 m area loaded (3x3 zones)", hover.GetHoverText());
        Plugin.Enabled.Value = false;
        // The same hover object reflects the setting change at once, without a new frame.
        Assert.Contains("Disabled by config", hover.GetHoverText());
    }

    [Fact]
    public void Job05_LoadersCountAtOnceAndTheScanFindsAndDropsThem()
    {
        Start();
        // Running first lets the startup settle before the loader is placed, so the single frame
        // below shows the immediate registration.
        Run(1f);
        GameObject placed = PlaceLoader(0f, 0f);
        Engine.Frame(FrameSeconds);
        Assert.True(IsZoneLoadedByLoader(Zone(0f, 0f)));

        // The scan runs every 10 s: it finds a saved loader by its prefab name and drops a removed one.
        SaveObject(Plugin.PiecePrefabName, 3000f, 3000f);
        // Both the ZDO and the GameObject are removed, so the next scan cannot find the loader by
        // any route.
        ZDOMan.instance.DestroyZDO(placed.GetComponent<ZNetView>().GetZDO());
        Object.Destroy(placed);
        // 10.5 s covers one full 10 s scan interval.
        Run(10.5f);
        Assert.True(IsZoneLoadedByLoader(Zone(3000f, 3000f)));
        Assert.False(IsZoneLoadedByLoader(Zone(0f, 0f)));
    }

    [Fact]
    public void Job06_TheZoneSetMergesCapsFollowsTheSettingsAndResets()
    {
        Start();
        PlaceLoader(0f, 0f);
        PlaceLoader(64f, 0f);
        Engine.Frame(FrameSeconds);
        // With radius 1, each loader covers 3×3 zones. Loaders one zone apart overlap in six
        // zones, so the union is 3×4 = 12.
        Assert.Equal(12, LoadedZones.Count);

        Plugin.MaxLoaders.Value = 1;
        Plugin.LoadRadiusZones.Value = 0;
        Engine.Frame(FrameSeconds);
        // With one loader allowed and radius 0, only the placed loader's own zone remains.
        Assert.Equal(new[] { Zone(0f, 0f) }, LoadedZones);

        Plugin.Enabled.Value = false;
        Engine.Frame(FrameSeconds);
        Assert.Empty(LoadedZones);
        Plugin.Enabled.Value = true;
        // After re-enabling, zones only return once the next scan has run.
        Run(10.5f);
        Assert.Single(LoadedZones);

        // Destroying the world object must clear the registry as well.
        Object.Destroy(World);
        Engine.Frame(FrameSeconds);
        Assert.Empty(LoadedZones);
    }

    [Fact]
    public void Job07_KeptZonesStayLoadedOneCreationATick()
    {
        Start();
        PlaceLoader(0f, 0f);

        // After 0.6 s only one zone exists, because zones are created one per tick rather than all
        // at once.
        Run(0.6f);
        Assert.Single(ZoneSystem.instance.m_zones);
        Run(20f);
        // Zones are compared as sorted strings, so the order of creation does not matter.
        Assert.Equal(LoadedZones.Select(z => new Vector2s(z)).OrderBy(z => z.ToString()), ZoneSystem.instance.m_zones.Keys.OrderBy(z => z.ToString()));
    }

    [Fact]
    public void Job08_UnattendedObjectsBecomeTheServers()
    {
        Start();
        // Peer 98 stands at the loader and peer 99 far away; this separates attended objects from
        // unattended ones.
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 98, m_refPos = new Vector3(0f, 0f, 0f) });
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 99, m_refPos = Far });
        PlaceLoader(0f, 0f);
        ZDO[] objects =
        {
            SaveObject("Pickable_Stone", 10f, 10f), SaveObject("Pickable_Stone", 20f, 10f, owner: 0),
            SaveObject("Pickable_Stone", 30f, 10f, owner: 99), SaveObject("Pickable_Stone", 40f, 10f, owner: 98),
            SaveObject("Pickable_Stone", 50f, 10f, persistent: false),
        };

        Run(2.5f);
        long server = ZDOMan.GetSessionID();
        // Default, unowned, and far-peer objects go to the server. Peer 98's object keeps its
        // owner because 98 is near. The non-persistent object ends with LeftPlayer, not the
        // server.
        Assert.Equal(new[] { server, server, server, 98, LeftPlayer }, objects.Select(z => z.GetOwner()));
    }

    [Fact]
    public void Job09_TheObjectsOfKeptZonesAreCreated()
    {
        Start();
        PlaceLoader(0f, 0f);
        ZDO kept = SaveObject(Spawner, 10f, 10f);
        ZDO away = SaveObject(Spawner, -3000f, -3000f);

        Engine.Frame(FrameSeconds);
        // Only the object inside a kept zone is instantiated; the one at -3000 stays a bare ZDO.
        Assert.NotNull(ZNetScene.instance.FindInstance(kept));
        Assert.Null(ZNetScene.instance.FindInstance(away));
    }

    [Fact]
    public void Job10_KeptZonesAreInsideTheActiveArea()
    {
        Start();
        PlaceLoader(0f, 0f);
        Engine.Frame(FrameSeconds);

        // At x = 70 the point is one zone out, inside radius 1, so it counts as active.
        Assert.False(ZNetScene.OutsideActiveArea(new Vector3(70f, 0f, 0f)));
        Assert.True(ZNetScene.OutsideActiveArea(new Vector3(-3000f, 0f, 0f)));
        Assert.False(ZNetScene.OutsideActiveArea(Far));
    }

    [Fact]
    public void Job11_SpawnersInKeptZonesRunWithNoPlayerNear()
    {
        Start();
        PlaceLoader(0f, 0f);
        ZDO spawner = SaveObject(Spawner, 10f, 10f);

        Run(10f);
        int spawned = spawner.GetInt("spawned");
        Assert.True(spawned > 0);
        // The count rises even though a direct range check still finds no player within 40 m.
        Assert.False(Player.IsPlayerInRange(spawner.GetPosition(), 40f));
        Plugin.SimulatePlayerForSpawners.Value = false;
        Run(10f);
        // With the setting off, the spawned count must stay frozen over another 10 s.
        Assert.Equal(spawned, spawner.GetInt("spawned"));
    }

    [Fact]
    public void Job12_UnloadRemovesThePatches()
    {
        Start();
        PlaceLoader(0f, 0f);
        Engine.Frame(FrameSeconds);
        Assert.False(ZNetScene.OutsideActiveArea(new Vector3(0f, 0f, 0f)));

        // Destroying the plug-in's object must undo the patches it applied, so the loaded zone
        // falls back to being outside.
        Object.Destroy(PluginObject);
        Assert.True(ZNetScene.OutsideActiveArea(new Vector3(0f, 0f, 0f)));
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    [Fact]
    public void Job13_TheDebugLogOnlyWhenOn()
    {
        Start();
        PlaceLoader(0f, 0f);
        SaveObject(Spawner, 10f, 10f);
        // With debug logging off, nothing with the tag may be written even while the loader works.
        Run(3f);
        Assert.DoesNotContain("[ChunkLoader]", Log.ToString());

        Plugin.DebugLogging.Value = true;
        // A second loader far away triggers a fresh scan, zone creation and ownership take-over,
        // so each debug message has something to report.
        PlaceLoader(-3000f, 0f);
        SaveObject(Spawner, -2990f, 10f);
        Run(3f);
        Assert.All(new[] { "loader(s) found", "Created local zone", "took ownership of 1 unattended" }, m => Assert.Contains(m, Log.ToString()));
    }
}
