/*
 * Adds a buildable piece, cloned from the vanilla ward stone and re-tinted, that keeps the zones
 * around it loaded on the server. Plugin.Awake binds config and applies the Harmony patches; once
 * vanilla prefabs exist, it builds the piece through ChunkLoaderPrefab.Configure, which strips the
 * ward behaviour, shifts colors to the configured hue and attaches ChunkLoaderComponent. On the
 * server, Update calls LoaderRegistry.Tick every frame. Tick periodically rescans the world for
 * loader ZDOs, rebuilds the shared zone set around them, pokes those zones to keep them alive and
 * claims unattended objects in them. The patches read that zone set to add loaded-zone objects
 * before scene creation, to stop loaded points counting as outside the active area, and, during
 * spawner updates, to report a player in range.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ChunkLoader
{
    // ------------------------------------------------------------------
    //  The placed object: hover text + its own reference to the ZNetView
    // ------------------------------------------------------------------

    public class ChunkLoaderComponent : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Both are cached in Awake. Either can be null on an object that lacks the component,
        /// which is why Start and GetHoverName check before use.
        /// </summary>
        private ZNetView _nview;
        private Piece _piece;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
        }

        /// <summary>
        /// Registers this loader's ZDO as soon as the object exists, so its zones load without
        /// waiting for the next periodic rescan. Register returns early on clients and for ZDOs
        /// already listed.
        /// </summary>
        private void Start()
        {
            if (_nview != null && _nview.IsValid())
                LoaderRegistry.Register(_nview.GetZDO());
        }

        public string GetHoverText()
        {
            int r = Plugin.LoadRadiusZones.Value;
            // Width in metres of the square kept loaded. For example, radius 1 gives 2*1+1 = 3
            // zones per side, which is 192x192 m with the 64 m zones stated in the config text.
            int width = (2 * r + 1) * ZoneSystem.c_ZoneSize;
            // Reflects only the config switch. It does not check whether the registry is actually
            // active, so a client still sees "Active".
            string state = Plugin.Enabled.Value
                ? "<color=#C080FF>Active</color>"
                : "<color=#FF6060>Disabled by config</color>";
            return $"{GetHoverName()}\n{state}\nKeeps a {width}x{width} m area loaded ({2 * r + 1}x{2 * r + 1} zones)";
        }

        public string GetHoverName()
        {
            // Localizes the piece's name token. Falls back to a fixed name when there is no Piece
            // component.
            return _piece != null ? Localization.instance.Localize(_piece.m_name) : "Chunk Loader";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    // ------------------------------------------------------------------
    //  Configuration of the cloned piece prefab
    // ------------------------------------------------------------------

    internal static class ChunkLoaderPrefab
    {
        // Colors live in different places depending on the shader, so every
        // material property that can hold color is recognised.
        private static readonly string[] ColorProps = { "_Color", "_TintColor", "_EmissionColor", "_MainColor" };

        // Material / texture clones created while re-tinting, so each source
        // is cloned once, not once per repaint.
        private static readonly Dictionary<Material, Material> _matCache = new Dictionary<Material, Material>();
        /// <summary>
        /// Keyed by source texture. A null value records a failed recolor, so that texture is not
        /// retried.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> _texCache = new Dictionary<Texture, Texture2D>();

        /// <summary>
        /// The ward model renderer is looked up on the untouched prefab, before StripWard removes
        /// components and child objects. SetEmission runs after Recolor, so whatever it sets on
        /// that renderer is not hue-shifted again afterwards.
        /// </summary>
        public static void Configure(GameObject prefab, Color glow)
        {
            float hue, sat, v;
            Renderer wardModel = LoaderPresentation.FindWardModel(prefab);
            // Only the hue of the glow color is used by Recolor. The saturation and value outputs
            // are discarded.
            Color.RGBToHSV(glow, out hue, out sat, out v);

            StripWard(prefab);
            Recolor(prefab, hue);
            if (wardModel != null)
                LoaderPresentation.SetEmission(wardModel, glow);
            LoaderPresentation.ReplaceWardGuide(prefab);

            // Guarded so a second Configure on the same prefab does not attach a duplicate
            // component.
            if (prefab.GetComponent<ChunkLoaderComponent>() == null)
                prefab.AddComponent<ChunkLoaderComponent>();
        }

        private static void StripWard(GameObject prefab)
        {
            // Remove the ward behaviour: its enabled effect, area marker and the component itself.
            foreach (PrivateArea area in prefab.GetComponentsInChildren<PrivateArea>(true))
            {
                // The enabled effect is only deactivated, not destroyed, so its object stays in
                // the hierarchy and is still recolored.
                if (area.m_enabledEffect != null)
                    area.m_enabledEffect.SetActive(false);
                if (area.m_areaMarker != null)
                    Object.DestroyImmediate(area.m_areaMarker.gameObject);
                // DestroyImmediate removes the component at once, so the GetComponentsInChildren
                // calls later in this pass and in Recolor no longer see it.
                Object.DestroyImmediate(area);
            }
            // An effect area on a child takes its whole child object with it. On the root only the
            // component and the trigger colliders go, because destroying the root object would
            // destroy the prefab itself.
            foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                // An earlier iteration may already have destroyed this area's object, for example
                // a parent that held two areas. Unity then reports the stale reference as null.
                if (area == null)
                    continue;
                if (area.gameObject != prefab)
                {
                    Object.DestroyImmediate(area.gameObject);
                    continue;
                }
                // Effect area on the root: drop its trigger colliders and the component.
                foreach (Collider col in prefab.GetComponents<Collider>())
                {
                    // Non-trigger colliders are kept, so the piece stays solid.
                    if (col.isTrigger)
                        Object.DestroyImmediate(col);
                }
                Object.DestroyImmediate(area);
            }
        }

        /// <summary>
        /// Every light, particle system and renderer under the prefab has its hue replaced,
        /// inactive ones included. Materials are swapped for cached clones before they are edited.
        /// </summary>
        private static void Recolor(GameObject prefab, float hue)
        {
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                light.color = Shift(light.color, hue);

            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The particle module properties are struct handles that write through to the
                // system, so assigning to this local copy changes the particle system itself.
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Shift(main.startColor, hue);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Color over lifetime is shifted only when that module is enabled.
                if (col.enabled)
                    col.color = Shift(col.color, hue);
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array. The edited slots therefore take
                // effect only when the array is assigned back at the end, and only if some slot
                // changed.
                Material[] mats = renderer.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty material slots are skipped and stay null in the written-back array.
                    if (mats[i] == null)
                        continue;
                    // Cloned and cached, so the shared vanilla material is
                    // left untouched.
                    Material m = CloneMat(mats[i]);
                    foreach (string prop in ColorProps)
                    {
                        if (m.HasProperty(prop))
                            m.SetColor(prop, ShiftHdr(m.GetColor(prop), hue));
                    }

                    // Emission maps (and particle textures) carry color too,
                    // so they are re-tinted as well.
                    if (m.HasProperty("_EmissionMap"))
                    {
                        Texture2D em = ShiftTexture(m.GetTexture("_EmissionMap"), hue);
                        if (em != null)
                            m.SetTexture("_EmissionMap", em);
                    }
                    // The main texture is re-tinted only for particle renderers. Base textures of
                    // mesh renderers keep their colors, and only their color properties and
                    // emission maps change.
                    if (renderer is ParticleSystemRenderer && m.HasProperty("_MainTex"))
                    {
                        Texture2D tex = ShiftTexture(m.GetTexture("_MainTex"), hue);
                        if (tex != null)
                            m.SetTexture("_MainTex", tex);
                    }

                    mats[i] = m;
                    touched = true;
                }
                if (touched)
                    renderer.sharedMaterials = mats;
            }
        }

        // Once a clone exists, it is handed back instead of cloning the clone.
        private static Material CloneMat(Material src)
        {
            // A slot that already holds a clone is a cache value, so it is returned as is and
            // edited in place. This happens when two renderers share a material or when Configure
            // runs again. Re-shifting a clone's colors changes little, because Shift sets an
            // absolute hue instead of adding an offset.
            if (_matCache.ContainsValue(src))
                return src;
            Material clone;
            if (!_matCache.TryGetValue(src, out clone))
            {
                // The clone copies the shader and all property values of the source, and the name
                // suffix marks it as a copy.
                clone = new Material(src) { name = src.name + "_chunkloader" };
                _matCache[src] = clone;
            }
            return clone;
        }

        // Replaces the hue, keeps saturation, value and alpha.
        private static Color Shift(Color c, float hue)
        {
            // Example: the default glow (0.62, 0.2, 1) has hue of about 0.75. A pure red (h 0, s
            // 1, v 1) therefore becomes HSVToRGB(0.75, 1, 1), which is (0.5, 0, 1).
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Colors with low saturation have no meaningful hue. For example, (0.5, 0.5, 0.55) has
            // saturation 0.05/0.55, about 0.09, and is returned unchanged.
            if (s < 0.15f)
                return c; // neutral gray / shadow, leave alone
            Color r = Color.HSVToRGB(hue, s, v);
            // HSVToRGB yields an opaque color, so the original alpha is restored.
            r.a = c.a;
            return r;
        }

        // Emission / glow colors are HDR (> 1); they are normalised before
        // the hue is replaced and scaled back afterwards.
        private static Color ShiftHdr(Color c, float hue)
        {
            // Example: (2, 0.4, 0) has max 2 and is normalized to (1, 0.2, 0). Shifting to hue
            // 0.75 gives (0.5, 0, 1), and scaling back gives (1, 0, 2).
            float max = c.maxColorComponent;
            if (max <= 1f)
                return Shift(c, hue);
            Color scaled = Shift(new Color(c.r / max, c.g / max, c.b / max, c.a), hue);
            return new Color(scaled.r * max, scaled.g * max, scaled.b * max, c.a);
        }

        private static Gradient Shift(Gradient g, float hue)
        {
            // A null gradient passes through as null.
            if (g == null)
                return null;
            // colorKeys returns a copy, so the keys are shifted there. A new Gradient is built
            // with the original mode and alpha keys, and the source gradient is left as it was.
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].color = Shift(keys[i].color, hue);
            Gradient ng = new Gradient { mode = g.mode };
            ng.SetKeys(keys, g.alphaKeys);
            return ng;
        }

        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, float hue)
        {
            // Each mode is rebuilt from its shifted parts. Modes not listed are returned
            // unchanged.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(g.color, hue));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, hue), Shift(g.colorMax, hue));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, hue), Shift(g.gradientMax, hue));
                case ParticleSystemGradientMode.RandomColor:
                    // The single-gradient constructor produces Gradient mode, so RandomColor is
                    // set again afterwards.
                    ParticleSystem.MinMaxGradient rg = new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                    rg.mode = ParticleSystemGradientMode.RandomColor;
                    return rg;
                default:
                    return g;
            }
        }

        /// <summary>
        /// Source textures may not be CPU-readable, so the texture is blitted into a temporary sRGB
        /// render target and read back into a new mipmapped RGBA32 texture. Every pixel is shifted,
        /// then Apply(true, true) rebuilds the mipmaps and drops the CPU copy.
        /// </summary>
        private static Texture2D ShiftTexture(Texture src, float hue)
        {
            // With no graphics device, as on a headless server, no blit is possible. The method
            // returns null so callers keep the original texture, and nothing is cached in that
            // case.
            if (src == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return null;
            Texture2D cached;
            if (_texCache.TryGetValue(src, out cached))
                return cached;

            Texture2D result = null;
            // ReadPixels reads from whatever render target is active, so the current one is saved
            // here and restored in finally.
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture tmp = null;
            try
            {
                int w = src.width, h = src.height;
                tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, tmp); // normalizes layout/format
                RenderTexture.active = tmp;
                result = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_chunkloader" };
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] px = result.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = Shift(px[i], hue); // implicit Color32 -> Color -> Color32
                result.SetPixels32(px);
                result.wrapMode = src.wrapMode;
                result.filterMode = src.filterMode;
                // The first flag regenerates mipmaps from the shifted level 0. The second makes
                // the texture no longer readable from script.
                result.Apply(true, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not recolor texture '{src.name}': {e.Message}");
                result = null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                if (tmp != null)
                    RenderTexture.ReleaseTemporary(tmp);
            }
            _texCache[src] = result; // cache failures too
            return result;
        }
    }

    // ------------------------------------------------------------------
    //  Collects the loader zones from the in-world ZDOs (server side)
    // ------------------------------------------------------------------

    internal static class LoaderRegistry
    {
        /// <summary>
        /// Timers run in seconds of unscaled time. Zones are poked every 0.5 s, ownership is
        /// claimed every 2 s, and a full rescan starts every 10 s.
        /// </summary>
        private const float PokeInterval = 0.5f;
        private const float OwnershipInterval = 2f;
        private const float RescanInterval = 10f;  // safety net: re-query all loaders
        /// <summary>
        /// At most 16 calls to the iterative query are made per frame, so a large world spreads one
        /// scan over several frames.
        /// </summary>
        private const int ScanCallsPerFrame = 16;  // cost budget of the iterative query

        /// <summary>
        /// The set answers zone lookups, and the list mirrors it for iteration and for LoadedZones.
        /// RebuildZones refills both together.
        /// </summary>
        private static readonly HashSet<Vector2i> _loadedZones = new HashSet<Vector2i>();
        private static readonly List<Vector2i> _loadedZoneList = new List<Vector2i>();
        private static readonly List<ZDO> _loaders = new List<ZDO>();
        private static readonly List<ZDO> _scanResult = new List<ZDO>();
        /// <summary>
        /// A reused buffer for ClaimOwnership, cleared before and after each use.
        /// </summary>
        private static readonly List<ZDO> _tmp = new List<ZDO>();

        private static bool _scanning;
        private static int _scanIndex;
        private static float _pokeTimer;
        private static float _ownershipTimer;
        /// <summary>
        /// Starts at the interval, so the first ScanStep after startup or Reset begins a scan at
        /// once.
        /// </summary>
        private static float _rescanTimer = RescanInterval;
        private static MethodInfo _pokeLocalZone;
        /// <summary>
        /// Marks that the reflection lookup has run, so a missing method is looked up and reported
        /// only once.
        /// </summary>
        private static bool _pokeLookupDone;

        // radius/max as they were when the zone set was last rebuilt
        private static int _appliedRadius = -1;
        /// <summary>
        /// The value -1 never matches a config value, whose ranges start at 0, so the first Tick
        /// after a reset always rebuilds.
        /// </summary>
        private static int _appliedMax = -1;

        // State read by the patches
        public static bool Active =>
            _loadedZones.Count > 0 && Plugin.Enabled.Value
            && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// A read-only view of a list that is cleared and refilled in place on each rebuild.
        /// Callers see the new contents rather than a snapshot.
        /// </summary>
        public static IReadOnlyList<Vector2i> LoadedZones => _loadedZoneList;

        public static bool IsInLoadedArea(Vector3 point)
        {
            // Both queries return false whenever Active is false. The patches then leave vanilla
            // results alone on clients, when disabled, or when no zones are loaded.
            return Active && _loadedZones.Contains(RuntimeSupport.GetZone(point));
        }

        public static bool IsZoneLoadedByLoader(Vector2i zone)
        {
            return Active && _loadedZones.Contains(zone);
        }

        /// <summary>
        /// Ignored off the server and for ZDOs already in the list. A new loader triggers an
        /// immediate rebuild.
        /// </summary>
        public static void Register(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (!_loaders.Contains(zdo))
            {
                _loaders.Add(zdo);
                RebuildZones();
            }
        }

        /// <summary>
        /// Called every frame from Plugin.Update. Off the server, or before the game's managers
        /// exist, all state is dropped. When disabled, zones are cleared but loaders and timers are
        /// kept, and ScanStep does not run. Re-enabling therefore leaves the zone set empty until
        /// something calls RebuildZones.
        /// </summary>
        public static void Tick(float dt)
        {
            if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null
                || !ZNet.instance.IsServer())
            {
                Reset();
                return;
            }

            if (!Plugin.Enabled.Value)
            {
                if (_loadedZones.Count > 0)
                {
                    _loadedZones.Clear();
                    _loadedZoneList.Clear();
                }
                return;
            }

            // A change to radius or max loaders in the config rebuilds the zones without waiting
            // for a scan.
            if (_appliedRadius != Plugin.LoadRadiusZones.Value || _appliedMax != Plugin.MaxLoaders.Value)
                RebuildZones();

            ScanStep(dt);

            // With no zones there is nothing to poke or claim, and both timers pause.
            if (_loadedZones.Count == 0)
                return;

            _pokeTimer += dt;
            if (_pokeTimer >= PokeInterval)
            {
                _pokeTimer = 0f;
                KeepZonesAlive();
            }

            _ownershipTimer += dt;
            if (_ownershipTimer >= OwnershipInterval)
            {
                _ownershipTimer = 0f;
                ClaimOwnership();
            }
        }

        private static void Reset()
        {
            // Returns early when already empty, so clients do not redo the clearing every frame.
            if (_loaders.Count == 0 && _loadedZones.Count == 0 && !_scanning)
                return;
            _loaders.Clear();
            _loadedZones.Clear();
            _loadedZoneList.Clear();
            _scanResult.Clear();
            _scanning = false;
            _scanIndex = 0;
            _rescanTimer = RescanInterval;
            _appliedRadius = -1;
            _appliedMax = -1;
        }

        // Budgeted iterative query: the query accumulates hits across frames.
        private static void ScanStep(float dt)
        {
            // After a scan finishes, the next one starts once another 10 s of dt has built up.
            if (!_scanning)
            {
                _rescanTimer += dt; // kick-off, then the periodic safety-net re-query
                if (_rescanTimer < RescanInterval)
                    return;
                _rescanTimer = 0f;
                _scanning = true;
                _scanIndex = 0;
                _scanResult.Clear();
            }

            for (int call = 0; call < ScanCallsPerFrame; call++)
            {
                // A false return is treated as "not finished". Progress carries across frames in
                // _scanResult and _scanIndex, and a true return means the query is complete.
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.PiecePrefabName, _scanResult, ref _scanIndex))
                    continue;

                _scanning = false;
                // The loader list is replaced wholesale, so loaders no longer found are dropped.
                // Invalid entries and duplicates are skipped.
                _loaders.Clear();
                foreach (ZDO zdo in _scanResult)
                {
                    if (zdo == null || !zdo.IsValid() || _loaders.Contains(zdo))
                        continue;
                    _loaders.Add(zdo);
                }
                _scanResult.Clear();
                RebuildZones();
                return;
            }
        }

        private static void RebuildZones()
        {
            _appliedRadius = Plugin.LoadRadiusZones.Value;
            _appliedMax = Plugin.MaxLoaders.Value;
            // Validate before sorting: ZDOs destroyed since the scan.
            _loaders.RemoveAll(z => z == null || !z.IsValid());
            // Sorting by uid makes the same subset of loaders win each rebuild when MaxLoaders
            // caps the count. For example, 12 loaders with max 10 keep the first 10 after sorting,
            // and max 0 keeps all.
            _loaders.Sort((a, b) => a.m_uid.CompareTo(b.m_uid));
            int count = _appliedMax > 0 ? Mathf.Min(_appliedMax, _loaders.Count) : _loaders.Count;
            int r = _appliedRadius;

            _loadedZones.Clear();
            // Each active loader adds the (2r+1) squared zones centred on its own zone, and the
            // set merges overlaps. Example: with radius 1, loaders in zones (0,0) and (2,0) share
            // the column x=1, so 9 + 9 - 3 = 15 zones result.
            for (int i = 0; i < count; i++)
            {
                Vector2i center = RuntimeSupport.GetZone(_loaders[i].GetPosition());
                for (int dz = center.y - r; dz <= center.y + r; dz++)
                    for (int dx = center.x - r; dx <= center.x + r; dx++)
                        _loadedZones.Add(new Vector2i(dx, dz));
            }

            _loadedZoneList.Clear();
            _loadedZoneList.AddRange(_loadedZones);
            Plugin.Debug($"[ChunkLoader] {_loaders.Count} loader(s) found, {count} active, {_loadedZones.Count} zone(s) kept loaded.");
        }

        private static void KeepZonesAlive()
        {
            // The method is private and found by reflection once. If it is missing, an error is
            // logged and every later call returns here.
            if (!_pokeLookupDone)
            {
                _pokeLookupDone = true;
                _pokeLocalZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) });
                if (_pokeLocalZone == null)
                    Plugin.Log.LogError("ZoneSystem.PokeLocalZone not found - zones around loaders cannot be kept loaded (game update changed the API?).");
            }
            if (_pokeLocalZone == null)
                return;

            ZoneSystem zs = ZoneSystem.instance;
            // One argument array is reused for every Invoke in the loop.
            object[] args = { null };
            bool zoneCreated = false;
            foreach (Vector2i zone in _loadedZoneList)
            {
                // Loaded zones are always poked. Once a poke has created a zone this tick, further
                // unloaded zones wait, so at most one zone is created per 0.5 s poke. For example,
                // three unloaded zones take three pokes, about 1.5 s.
                if (!zs.IsZoneLoaded(new Vector2s(zone)) && zoneCreated)
                    continue; // only one creation per tick, the rest next tick
                args[0] = new Vector2s(zone);
                // A true result from the poke is taken as "a zone was created", which limits the
                // rest of this pass.
                if ((bool)_pokeLocalZone.Invoke(zs, args))
                {
                    zoneCreated = true;
                    Plugin.Debug($"[ChunkLoader] Created local zone {zone.x},{zone.y}");
                }
            }
        }

        private static void ClaimOwnership()
        {
            // For each loaded zone, persistent ZDOs with no owner, or with an owner that
            // OwnerIsNearby rejects, are given this server session as owner.
            long session = ZDOMan.GetSessionID();
            int claimed = 0;
            foreach (Vector2i zone in _loadedZoneList)
            {
                _tmp.Clear();
                RuntimeSupport.FindZoneObjects(ZDOMan.instance, zone, _tmp);
                foreach (ZDO zdo in _tmp)
                {
                    // Non-persistent objects are never claimed.
                    if (!zdo.Persistent)
                        continue;
                    long owner = zdo.GetOwner();
                    // Take objects that have no owner or whose owner is not nearby.
                    if (owner != session && (owner == 0 || !RuntimeSupport.OwnerIsNearby(zdo.GetPosition(), owner)))
                    {
                        zdo.SetOwner(session);
                        claimed++;
                    }
                }
            }
            // Cleared afterwards too, so the static buffer holds no ZDO references between calls.
            _tmp.Clear();
            if (claimed > 0)
                Plugin.Debug($"[ChunkLoader] Server took ownership of {claimed} unattended object(s).");
        }
    }

    // ------------------------------------------------------------------
    //  Harmony patches
    // ------------------------------------------------------------------

    internal static class Patches
    {
        /// <summary>
        /// Counts nested spawner updates on this thread. The finalizer runs even when the original
        /// method throws, so the count cannot stay raised after an exception.
        /// </summary>
        [ThreadStatic] private static int _spawnerDepth;
        /// <summary>
        /// A buffer passed to CollectLoadedObjects on each object-creation pass.
        /// </summary>
        private static readonly List<ZDO> _tmp = new List<ZDO>();

        /// <summary>
        /// Each target is patched on its own. A missing or failing target disables only that
        /// feature and is logged.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Type t = typeof(Patches);

            // Prefix: collect the objects of the loaded zones before creation.
            Patch(h, AccessTools.Method(typeof(ZNetScene), "CreateObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) }),
                  prefix: t.GetMethod(nameof(CreateObjects_Prefix), BindingFlags.NonPublic | BindingFlags.Static));

            // Postfix: forbid engine destruction outside active area.
            Patch(h, AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), new[] { typeof(Vector3) }),
                  postfix: t.GetMethod(nameof(OutsideActiveArea_Postfix), BindingFlags.NonPublic | BindingFlags.Static));

            // Prefix/finalizer: mark while a spawner is updating itself, so the
            // player range check below only applies to spawners.
            MethodInfo enter = t.GetMethod(nameof(SpawnerEnter), BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo exit = t.GetMethod(nameof(SpawnerExit), BindingFlags.NonPublic | BindingFlags.Static);
            // The same prefix and finalizer bracket both spawner kinds, so the range postfix can
            // tell it is running inside a spawner update.
            Patch(h, AccessTools.Method(typeof(SpawnArea), "UpdateSpawn"), prefix: enter, finalizer: exit);
            Patch(h, AccessTools.Method(typeof(CreatureSpawner), "UpdateSpawner"), prefix: enter, finalizer: exit);

            // Postfix: the simulated player for spawners in loaded areas.
            MethodInfo rangePf = t.GetMethod(nameof(IsPlayerInRange_Postfix), BindingFlags.NonPublic | BindingFlags.Static);
            // Every static bool IsPlayerInRange overload taking (Vector3, float) or (Vector3,
            // float, float) gets the postfix. The count is checked afterwards so a total miss is
            // reported.
            int ranged = 0;
            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (m.Name != "IsPlayerInRange" || m.ReturnType != typeof(bool))
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 2 || ps[0].ParameterType != typeof(Vector3) || ps[1].ParameterType != typeof(float))
                    continue;
                if (ps.Length != 2 && !(ps.Length == 3 && ps[2].ParameterType == typeof(float)))
                    continue;
                Patch(h, m, postfix: rangePf);
                ranged++;
            }
            if (ranged == 0)
                Plugin.Log.LogError("Player.IsPlayerInRange not found - spawners in loaded areas will stay idle without a player nearby.");
        }

        private static void Patch(Harmony h, MethodBase target, MethodInfo prefix = null, MethodInfo postfix = null, MethodInfo finalizer = null)
        {
            if (target == null)
            {
                // The log names whichever patch method was supplied, because the target is null
                // here.
                Plugin.Log.LogError($"Patch target not found for {prefix?.Name ?? postfix?.Name ?? finalizer?.Name}. That feature is disabled (game update?).");
                return;
            }
            try
            {
                h.Patch(target,
                        prefix: prefix != null ? new HarmonyMethod(prefix) : null,
                        postfix: postfix != null ? new HarmonyMethod(postfix) : null,
                        finalizer: finalizer != null ? new HarmonyMethod(finalizer) : null);
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so the remaining patches are still applied.
                Plugin.Log.LogError($"Failed to patch {target.DeclaringType?.Name}.{target.Name}: {ex}");
            }
        }

        private static void CreateObjects_Prefix(List<ZDO> __0)
        {
            // The first argument is bound by Harmony's positional name __0.
            if (__0 == null || !LoaderRegistry.Active)
                return;
            try
            {
                // Exceptions are caught and logged so that the scene's own object creation still
                // runs.
                RuntimeSupport.CollectLoadedObjects(__0, LoaderRegistry.LoadedZones, _tmp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        private static void OutsideActiveArea_Postfix(Vector3 __0, ref bool __result)
        {
            // false = "inside active area" => the engine will not destroy it.
            if (__result && LoaderRegistry.IsInLoadedArea(__0))
                __result = false;
        }

        private static void SpawnerEnter()
        {
            _spawnerDepth++;
        }

        private static Exception SpawnerExit(Exception __exception)
        {
            // The check keeps the counter from going negative.
            if (_spawnerDepth > 0)
                _spawnerDepth--;
            // Returning the exception unchanged lets Harmony rethrow it as it would without the
            // patch.
            return __exception;
        }

        // Only while a spawner is updating itself: report a player in range
        // when the point lies inside a loaded area.
        private static void IsPlayerInRange_Postfix(Vector3 __0, ref bool __result)
        {
            // A true result is kept. Outside a spawner update, every other caller gets the vanilla
            // answer.
            if (__result || _spawnerDepth <= 0)
                return;

            if (Plugin.SimulatePlayerForSpawners.Value && LoaderRegistry.IsInLoadedArea(__0))
                __result = true;
        }
    }

    // ------------------------------------------------------------------
    //  Plugin entry point
    // ------------------------------------------------------------------

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.chunkloader.valheim";
        public const string PluginName = "ChunkLoader";
        public const string PluginVersion = "1.0.5";
        /// <summary>
        /// Used both to create the piece and to find its ZDOs during scans, so the two uses must
        /// match.
        /// </summary>
        public const string PiecePrefabName = "piece_chunkloader";
        public const string VanillaBasePrefab = "guard_stone";

        /// <summary>
        /// Static so the other classes can log; it is set at the start of Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These are read live each frame, so changes apply without a restart. GlowColor is the
        /// exception: it is read only when the piece is registered.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> LoadRadiusZones;
        internal static ConfigEntry<int> MaxLoaders;
        internal static ConfigEntry<bool> SimulatePlayerForSpawners;
        internal static ConfigEntry<Color> GlowColor;
        internal static ConfigEntry<bool> DebugLogging;

        private Harmony _harmony;

        /// <summary>
        /// The log and config are set first, because Patches.Apply logs through Log and the patches
        /// and registry read the config entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            BindConfig();

            _harmony = new Harmony(PluginGuid);
            Patches.Apply(_harmony);

            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
            Log.LogInfo("ChunkLoader " + PluginVersion + " loaded.");
        }

        private void BindConfig()
        {
            // One attributes instance is shared by all general settings, marking them admin-only
            // in the configuration manager.
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Enabled = Config.Bind("General", "Enabled", true,
                new ConfigDescription("Master switch. When false, placed chunk loaders do nothing (the piece can still be built/removed).",
                    null, admin));

            // The upper bound of 3 gives at most 7x7 zones, which is 448x448 m per loader.
            LoadRadiusZones = Config.Bind("General", "LoadRadiusZones", 1,
                new ConfigDescription(
                    "Radius kept loaded around each chunk loader, in zones (1 zone = 64x64 m). " +
                    "0 = only the loader's own zone (64x64 m), 1 = 3x3 zones (192x192 m), 2 = 5x5 zones (320x320 m, same as vanilla player area). Larger values cost server CPU.",
                    new AcceptableValueRange<int>(0, 3), admin));

            MaxLoaders = Config.Bind("General", "MaxLoaders", 10,
                new ConfigDescription(
                    "Maximum number of chunk loaders that are active world-wide (oldest win). 0 = unlimited.",
                    new AcceptableValueRange<int>(0, 100), admin));

            SimulatePlayerForSpawners = Config.Bind("General", "SimulatePlayerForSpawners", true,
                new ConfigDescription(
                    "Spawner objects (creature nests, spawner pieces, camp spawn points) only spawn while a player is within their " +
                    "trigger distance. When true, spawners inside a loaded area behave as if a player were nearby. " +
                    "Without this, loaded areas are simulated but spawners stay idle.",
                    null, admin));

            GlowColor = Config.Bind("Visual", "GlowColor", new Color(0.62f, 0.2f, 1f), // #9E33FF
                "Color the ward glow is re-tinted to (hue is what matters). Requires a game restart.");

            DebugLogging = Config.Bind("Debug", "DebugLogging", false,
                "Log loader scans and zone/ownership activity.");
        }

        private void RegisterPiece()
        {
            // Unsubscribing first means the piece is registered only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            try
            {
                PieceConfig pieceConfig = new PieceConfig
                {
                    Name = "Chunk Loader",
                    Description = "A purple-glowing stone that keeps the surrounding area loaded so spawners and farms keep running while you are away.",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig("FineWood", 10, 0, true),
                        new RequirementConfig("Wisp", 1, 0, true)
                    }
                };

                // Clone the vanilla ward stone for the visual.
                CustomPiece piece = new CustomPiece(PiecePrefabName, VanillaBasePrefab, pieceConfig);
                // The clone is missing when the vanilla prefab cannot be found, and in that case
                // the piece is not registered.
                if (piece.PiecePrefab == null)
                {
                    Log.LogError("Could not clone 'guard_stone'. Chunk Loader piece not registered.");
                    return;
                }

                // The prefab is configured before it is added, so the registered piece already has
                // its new colors and component.
                ChunkLoaderPrefab.Configure(piece.PiecePrefab, GlowColor.Value);
                PieceManager.Instance.AddPiece(piece);
                Log.LogInfo("Registered piece '" + PiecePrefabName + "' (Hammer > Misc, needs Workbench, 10 FineWood + 1 Wisp).");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to register Chunk Loader piece: " + e);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the registry timers running at real-time speed whatever the
            // game's time scale.
            LoaderRegistry.Tick(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            // Removes every patch applied under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        internal static void Debug(string msg)
        {
            // The null check allows calls before BindConfig has run.
            if (DebugLogging != null && DebugLogging.Value)
                Log.LogInfo(msg);
        }
    }
}
