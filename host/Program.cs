// Host example: does the mod loader's part and no more. It points BepInEx at a config folder (the
// first argument, or BepInEx/config here), creates the plug-in on a GameObject as the loader does,
// steps a few frames and prints the log. A fresh folder gets HostEssentials.cfg with every
// setting; edited values in it hold on the next run.
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<HostEssentials.Plugin>();
for (var frame = 0; frame < 3; frame++)
    Engine.Step();

foreach (var line in ManualLogSource.Lines)
    Console.WriteLine(line);
Console.WriteLine($"Config: {Path.Combine(Paths.ConfigPath, "HostEssentials.cfg")}");
