using System;
using System.IO;
using ChunkLoader;
using UnityEngine;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from a fresh world: the plug-in loaded as BepInEx does, a dedicated server from
// the host example, frames driven through the stand-in's frame method.
public abstract class ServerTest : IDisposable
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected GameObject PluginObject, World;

    protected ServerTest() => Console.SetOut(Log);

    protected void Start(string config = null, bool server = true)
    {
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        PluginObject = DedicatedServer.LoadPlugin();
        World = DedicatedServer.StartWorld(server);
    }

    protected static Vector2i Zone(float x, float z) => ZoneSystem.GetZone(new Vector3(x, 0f, z));

    protected static float Hue(Color c)
    {
        Color.RGBToHSV(c, out float h, out _, out _);
        return h;
    }

    public void Dispose()
    {
        // Closes as the host example does; the tick resets the registry also when a test has
        // unloaded the plug-in.
        DedicatedServer.Stop(World, PluginObject);
        LoaderRegistry.Tick(0f);
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        Console.SetOut(_console);
    }
}
