using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Mono.Cecil;
using UnityEngine;

namespace ModMenu
{
    /// <summary>
    /// Finds Brilezos mods that are newer on disk than the ones running: in the Gale profile's
    /// plug-in folder (they need a restart) and in the mods folder (they need adding to the
    /// profile).
    /// </summary>
    internal static class UpdateChecker
    {
        internal class Finding
        {
            public string Guid;
            public string Title;
            public string Message;
            public bool NeedsRestart;
        }

        internal static List<Finding> Findings { get; private set; } = new List<Finding>();
        internal static string ToastText { get; private set; }
        internal static float ToastUntil { get; private set; }

        private static bool _requested;
        private static float _lastScan;

        internal static void RequestScan()
        {
            _requested = true;
        }

        internal static Finding For(string guid)
        {
            return Findings.FirstOrDefault(f => f.Guid == guid);
        }

        // Called from Plugin.Update, so a scan runs on the main thread: when asked for, and when
        // CheckMinutes of real time have passed since the last one.
        internal static void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (!_requested && now - _lastScan < Plugin.CheckMinutes.Value * 60f) return;
            _requested = false;
            _lastScan = now;

            string folder = Plugin.ModsFolder.Value;
            var installed = Read(Paths.PluginPath);
            var offered = string.IsNullOrWhiteSpace(folder) ? new Dictionary<string, BepInPlugin>() : Read(folder);

            var findings = new List<Finding>();
            foreach (string guid in installed.Keys.Union(offered.Keys))
            {
                Version loaded = Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ? info.Metadata.Version : null;
                BepInPlugin inProfile = installed.ContainsKey(guid) ? installed[guid] : null;
                BepInPlugin inFolder = offered.ContainsKey(guid) ? offered[guid] : null;
                string running = loaded == null ? "none is running" : "v" + loaded + " is running";

                // One finding a mod: the newest version wins. CompareTo, as the game's runtime
                // throws on comparing with a null version.
                if (inFolder != null && inFolder.Version.CompareTo(Newest(loaded, inProfile?.Version)) > 0)
                    findings.Add(new Finding
                    {
                        Guid = guid,
                        Title = inFolder.Name,
                        Message = "v" + inFolder.Version + " is in " + folder + (inProfile == null ? "" : ", v" + inProfile.Version + " in your Gale profile") +
                                  "; " + running + ". Add it to your Gale profile."
                    });
                else if (inProfile != null && (loaded == null || inProfile.Version > loaded))
                    findings.Add(new Finding
                    {
                        Guid = guid,
                        Title = inProfile.Name,
                        Message = "v" + inProfile.Version + " is in your Gale profile; " + running + ". Restart Valheim to load it.",
                        NeedsRestart = true
                    });
            }

            // The toast is raised only for something new; otherwise it is left to run out.
            if (findings.Any(f => !Findings.Any(o => o.Guid == f.Guid && o.Message == f.Message)))
            {
                ToastText = findings.Count + " Brilezos mod update" + (findings.Count == 1 ? "" : "s") + " found. Press " + Plugin.MenuKey.Value + " to see.";
                ToastUntil = now + 8f;
            }
            Findings = findings;
        }

        private static Version Newest(Version a, Version b)
        {
            return a == null || (b != null && b > a) ? b : a;
        }

        // Reads the plug-in attributes of every DLL under a folder without loading them. A file
        // that can't be read is passed over.
        private static Dictionary<string, BepInPlugin> Read(string folder)
        {
            var found = new Dictionary<string, BepInPlugin>();
            if (!Directory.Exists(folder)) return found;
            foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    using (var assembly = AssemblyDefinition.ReadAssembly(file))
                    {
                        foreach (var attribute in assembly.MainModule.Types.SelectMany(t => t.CustomAttributes))
                        {
                            if (attribute.AttributeType.FullName != typeof(BepInPlugin).FullName) continue;
                            var args = attribute.ConstructorArguments.Select(a => (string)a.Value).ToArray();
                            var metadata = new BepInPlugin(args[0], args[1], args[2]);
                            if (Plugin.IsBrilezoMod(new PluginInfo { Metadata = metadata }) &&
                                (!found.TryGetValue(metadata.GUID, out BepInPlugin known) || metadata.Version > known.Version))
                                found[metadata.GUID] = metadata;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return found;
        }
    }
}
