/*
 * Builds and drives each test's world. The constructor resets the engine and the plug-in list,
 * moves the clock on, points BepInEx at a new temporary game folder, loads the menu and the mods
 * below and runs a first frame. Tests then act through Key, Act and Frame, which leave the second
 * frame's text in Shown; Find reads control numbers from that text, so it must follow a frame.
 * Entry and ConfigText read settings back from memory and disk, WriteMod builds mod DLLs for the
 * update scan, and Dispose closes the menu and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ModMenu;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using Xunit;

// The engine, the game and BepInEx keep static state, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModMenu.Tests
{
    // A new game folder and world for each test, started as the host does.
    public abstract class World : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so no test sees another test's configs or DLLs.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "modmenu-" + Guid.NewGuid().ToString("N"));
        protected string Shown = "";

        protected World()
        {
            Engine.Reset();
            Chainloader.PluginInfos.Clear();
            UnityEngine.Screen.width = 1920;
            UnityEngine.Screen.height = 1080;
            // Each world starts later in real time, past any toast of the one before.
            Time.realtimeSinceStartup += 60f;
            Paths.SetGameFolder(Folder);
            // The second assembly adds the plug-ins declared below.
            Chainloader.Load(typeof(Plugin).Assembly, typeof(World).Assembly);
            GameHost.Start();
            Frame();
        }

        public void Dispose()
        {
            // Escape first ends a key capture and then closes the menu, so up to three presses
            // bring the player's input back before the folder is deleted.
            for (int i = 0; i < 3 && !Player.InputOn; i++)
                Key(KeyCode.Escape);
            Directory.Delete(Folder, true);
        }

        // Two frames, the action in the first, as the example runs them.
        protected string Frame(string action = null)
        {
            Engine.Frame(action);
            return Shown = Engine.Frame();
        }

        protected void Key(KeyCode key, params KeyCode[] held)
        {
            ZInput.Press(key, held);
            Frame();
        }

        // The number of the first control shown that starts with the text, plus an offset.
        protected int Find(string text, int offset = 0)
        {
            // Controls appear as # and a number followed by text. With "#12 Enabled" on screen,
            // Find("Enabled", 1) gives 13, and First throws when no control starts with the text.
            var match = Regex.Matches(Shown, @"#(\d+) ([^#\n]*)").Cast<Match>().First(m => m.Groups[2].Value.StartsWith(text));
            return int.Parse(match.Groups[1].Value) + offset;
        }

        protected void Act(string verb, string control, int offset = 0, string text = "")
        {
            // The control number goes between the verb and the text, as in "type 14 Alice".
            Frame(verb + " " + Find(control, offset) + " " + text);
        }

        protected static ConfigEntryBase Entry(string key, string guid = "brilezos.testmod")
        {
            // Looks up by key alone, taking the first entry with that key in the plug-in's Config.
            return Chainloader.PluginInfos[guid].Instance.Config.First(p => p.Key.Key == key).Value;
        }

        protected string ConfigText(string guid)
        {
            return File.ReadAllText(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }

        // A Brilezos mod's DLL as a build of it would be: a LateMod with its plug-in attribute.
        protected static void WriteMod(string folder, string guid, string name, string version)
        {
            // The version is part of both the assembly name and the file name, so two versions of
            // one GUID become different files.
            string assemblyName = guid + "-" + version;
            using (var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(assemblyName, new Version(1, 0)), assemblyName, ModuleKind.Dll))
            {
                var module = assembly.MainModule;
                // A public class Mods.Mod deriving from LateMod, whose constructor only calls
                // LateMod's compiler-made protected one; that is why the lookup uses NonPublic.
                var type = new TypeDefinition("Mods", "Mod", Mono.Cecil.TypeAttributes.Public, module.ImportReference(typeof(LateMod)));
                var ctor = new MethodDefinition(".ctor", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.SpecialName | Mono.Cecil.MethodAttributes.RTSpecialName, module.TypeSystem.Void);
                var il = ctor.Body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(LateMod).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)));
                il.Emit(OpCodes.Ret);
                type.Methods.Add(ctor);
                var attribute = new CustomAttribute(module.ImportReference(typeof(BepInPlugin).GetConstructors()[0]));
                // The arguments follow BepInPlugin's constructor order: GUID, name, version.
                foreach (string value in new[] { guid, name, version })
                    attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
                type.CustomAttributes.Add(attribute);
                module.Types.Add(type);
                Directory.CreateDirectory(folder);
                assembly.Write(Path.Combine(folder, assemblyName + ".dll"));
            }
        }
    }

    // ---- the other mods that the tests load ------------------------------------

    public enum Mode { Low, Mid, High }

    [Flags]
    public enum Parts { None = 0, Head = 1, Legs = 2 }

    public class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Settings whose tags carry this with Browsable false are expected to stay out of the
        /// menu, as the Secret and HiddenMod checks show.
        /// </summary>
        public bool Browsable = true;
    }

    [BepInPlugin("brilezos.testmod", "Brilezos Test Mod", "2.1.0")]
    public class TestMod : BaseUnityPlugin
    {
        private void Awake()
        {
            // Written only by Save, as ConfigMenu does when it closes.
            Config.SaveOnConfigSet = false;
            // The sections are bound out of their numbered order, which the section-order test
            // relies on.
            Config.Bind("2 - Combat", "MaxHPRegen", 5, new ConfigDescription("Health regained per second.", new AcceptableValueRange<int>(0, 100)));
            Config.Bind("2 - Combat", "Speed", 1f, new ConfigDescription("Run speed.", new AcceptableValueRange<float>(0f, 2f)));
            Config.Bind("2 - Combat", "Level", (byte)3, "Level.");
            Config.Bind("1 - General", "Enabled", true, "Turns the mod on.");
            Config.Bind("1 - General", "Mode", Mode.Mid, "Mode.");
            Config.Bind("1 - General", "Size", "M", new ConfigDescription("Size.", new AcceptableValueList<string>("S", "M", "L")));
            Config.Bind("1 - General", "Parts", Parts.Head, "Parts.");
            Config.Bind("1 - General", "Name", "Bob", "Name.");
            Config.Bind("1 - General", "Delay", TimeSpan.FromMinutes(1), "Delay.");
            Config.Bind("1 - General", "Secret", 1, new ConfigDescription("Hidden.", null, new ConfigurationManagerAttributes { Browsable = false }));
            Config.Bind("3 - Keys", "Hotkey", KeyCode.G, "Hotkey.");
            Config.Bind("3 - Keys", "Combo", new KeyboardShortcut(KeyCode.H), "Combo.");
        }
    }

    [BepInPlugin("brilezos.zeta", "Brilezo Zeta", "0.3.0")]
    public class ZetaMod : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Volume", 0.5f, "Volume.");
        }
    }

    [BepInPlugin("brilezos.hidden", "Brilezos Hidden", "1.0.0")]
    public class HiddenMod : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Hidden", 1, new ConfigDescription("Hidden.", null, new ConfigurationManagerAttributes { Browsable = false }));
        }
    }

    [BepInPlugin("other.mod", "Other Mod", "1.0.0")]
    public class OtherMod : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Other", 1, "Other.");
        }
    }

    // The base of the mods that WriteMod builds: loaded from their DLLs, not from this assembly.
    public abstract class LateMod : BaseUnityPlugin
    {
        protected void Awake()
        {
            Config.Bind("General", "Late", true, "Late.");
        }
    }
}
