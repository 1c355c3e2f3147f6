/*
 * Checks rules that the job tests leave untouched. These are the prefab clean-up and colour shift
 * on a hand-built object with a graphics device present, the client-side case, and the error path
 * when the base ward prefab is missing. Each test starts its own world as the job tests do.
 */
using System.Linq;
using ChunkLoader;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// The rules and error paths that the jobs rest on, where the job tests don't reach them.
public class RuleTests : ServerTest
{
    [Fact]
    public void ARootEffectAreaLosesItsTriggersAndTheHueShiftKeepsGraysHdrAndRandomColorAndTintsTexturesWithADevice()
    {
        Start();
        // A device type is set so that textures are re-tinted too, which does not happen without
        // one.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        GameObject prefab = new GameObject("tinted");
        prefab.SetActive(false);
        prefab.AddComponent<EffectArea>();
        // One trigger and one solid collider, so the check below proves only triggers are removed.
        prefab.AddComponent<Collider>().isTrigger = true;
        prefab.AddComponent<Collider>();
        ParticleSystem.ColorOverLifetimeModule lifetime = prefab.AddComponent<ParticleSystem>().colorOverLifetime;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0f, 0f), 0f) }, new[] { new GradientAlphaKey(0.5f, 0f) });
        lifetime.enabled = true;
        // RandomColor mode and the 0.5 alpha must both survive the shift unchanged.
        lifetime.color = new ParticleSystem.MinMaxGradient(gradient) { mode = ParticleSystemGradientMode.RandomColor };
        Texture2D map = new Texture2D(1, 2, TextureFormat.RGBA32, false);
        map.SetPixels32(new Color32[] { new Color(1f, 0f, 0f), new Color(0.5f, 0.5f, 0.5f) });
        Material material = new Material("_Color", "_EmissionColor", "_EmissionMap");
        // This near-grey colour must come out unchanged.
        material.SetColor("_Color", new Color(0.5f, 0.45f, 0.45f));
        material.SetColor("_EmissionColor", new Color(4f, 2f, 0f));
        material.SetTexture("_EmissionMap", map);
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };

        ChunkLoaderPrefab.Configure(prefab, new Color(0f, 0f, 1f));

        Assert.Null(prefab.GetComponent<EffectArea>());
        Assert.False(prefab.GetComponents<Collider>().Single().isTrigger);

        ParticleSystem.MinMaxGradient shifted = prefab.GetComponent<ParticleSystem>().colorOverLifetime.color;
        Assert.Equal(ParticleSystemGradientMode.RandomColor, shifted.mode);
        Assert.Equal((new Color(0f, 0f, 1f), 0.5f), (shifted.gradient.colorKeys[0].color, shifted.gradient.alphaKeys[0].alpha));
        Material tinted = prefab.GetComponent<MeshRenderer>().sharedMaterials[0];
        Assert.Equal(new Color(0.5f, 0.45f, 0.45f), tinted.GetColor("_Color"));
        // The orange emission with brightest channel 4 becomes blue at the same brightness 4.
        Assert.Equal(new Color(0f, 0f, 4f), tinted.GetColor("_EmissionColor"));
        // The re-tinted map is no longer readable: it is read back as the plug-in reads its source.
        RenderTexture target = RenderTexture.GetTemporary(1, 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(tinted.GetTexture("_EmissionMap"), target);
        RenderTexture.active = target;
        Texture2D read = new Texture2D(1, 2, TextureFormat.RGBA32, false);
        read.ReadPixels(new Rect(0, 0, 1, 2), 0, 0);
        // The red pixel turns blue, while the grey pixel must match the source exactly.
        Assert.Equal(new Color32[] { new Color(0f, 0f, 1f), map.GetPixels32()[1] }, read.GetPixels32());
    }

    [Fact]
    public void AClientKeepsNothingLoaded()
    {
        // As a client, placing a loader and running must load no zones at all.
        Start(server: false);
        DedicatedServer.PlaceLoader(0f, 0f);
        DedicatedServer.Run(1f);

        Assert.Empty(LoaderRegistry.LoadedZones);
        Assert.Empty(ZoneSystem.instance.m_zones);
    }

    [Fact]
    public void WithoutTheWardAnErrorIsLoggedAndNothingRegistered()
    {
        // The handler is hooked in before Start, so the ward is gone by the time the plug-in tries
        // to clone it.
        PrefabManager.OnVanillaPrefabsAvailable += DropWard;
        Start();

        Assert.Contains("Could not clone 'guard_stone'", Log.ToString());
        Assert.Null(ZNetScene.instance.GetPrefab(Plugin.PiecePrefabName));
    }

    private static void DropWard()
    {
        // The handler unhooks itself first so it runs only once and cannot affect later tests.
        PrefabManager.OnVanillaPrefabsAvailable -= DropWard;
        Object.DestroyImmediate(ZNetScene.instance.GetPrefab(Plugin.VanillaBasePrefab));
    }
}
