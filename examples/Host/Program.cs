// The start: does BepInEx's part and no more. Loads Jotunn, Nordic Rugs and the plugin through the
// stand-in Chainloader, runs two seconds of frames on the title screen, prints its popups, and exits.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string configPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
Directory.CreateDirectory(configPath);
Paths.ConfigPath = Path.GetFullPath(configPath);
Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(NordicRugs.Plugin).Assembly, typeof(TelvoRo.Plugin).Assembly);
// The title screen, where the host shows its popups (they need about two seconds).
var popups = new GameObject("FejdStartup", typeof(FejdStartup), typeof(UnifiedPopup)).GetComponent<UnifiedPopup>().queue;
Frames.Run(100);
foreach (var popup in popups) System.Console.WriteLine("Popup: " + popup.header + "\n" + popup.text);
System.Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, TelvoRo.Plugin.Guid + ".cfg"));
