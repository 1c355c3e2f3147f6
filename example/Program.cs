// Starts the plug-in in a dedicated server: dotnet run --project example -- [x,z ...]
// Places a loader at each x,z (two by default), a saved spawner beside each and one far from all,
// runs 30 seconds of frames and prints what the plug-in kept running.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

string[] spots = args.Length > 0 ? args : new[] { "0,0", "100,0" };
float[][] xz = spots.Select(s => s.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

GameObject plugin = DedicatedServer.LoadPlugin();
GameObject world = DedicatedServer.StartWorld();
List<GameObject> loaders = xz.Select(p => DedicatedServer.PlaceLoader(p[0], p[1])).ToList();
List<ZDO> spawners = xz.Select(p => DedicatedServer.SaveObject(DedicatedServer.Spawner, p[0] + 10f, p[1] + 10f)).ToList();
spawners.Add(DedicatedServer.SaveObject(DedicatedServer.Spawner, -3000f, -3000f));

DedicatedServer.Run(30f);

for (int i = 0; i < loaders.Count; i++)
{
    Hoverable hover = loaders[i] != null ? loaders[i].GetComponent<Hoverable>() : null;
    Console.WriteLine($"Loader at {spots[i]}: " + (hover != null ? hover.GetHoverText().Replace("\n", " | ") : "unloaded (no loader keeps its zone)"));
}
Console.WriteLine("Zones loaded: " + DedicatedServer.GameZones());
foreach (ZDO s in spawners)
{
    Vector3 p = s.GetPosition();
    string owner = s.GetOwner() == ZDOMan.GetSessionID() ? "server" : "player " + s.GetOwner();
    Console.WriteLine($"Spawner at {p.x},{p.z}: owner {owner}, spawned {s.GetInt("spawned")} time(s)");
}
DedicatedServer.Stop(world, plugin);
Console.WriteLine("Plug-in unloaded.");
