// The start: does BepInEx's part and no more. Loads Jotunn, Nordic Rugs and the plugin through the
// stand-in Chainloader, runs a few frames, and exits.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string configPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
Directory.CreateDirectory(configPath);
Paths.ConfigPath = Path.GetFullPath(configPath);
Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(TelvoRo.Plugin).Assembly);
Frames.Run(10);
System.Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, TelvoRo.Plugin.Guid + ".cfg"));
