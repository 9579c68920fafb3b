/*
 * Runs the mod menu from a console. It points BepInEx's paths at a game folder (the first
 * argument, or the current one), loads the plug-in's assembly, starts the game, then reads
 * commands until input ends. The key, wait and size commands change the keyboard, clock or screen
 * before the frames run; any other line is passed whole as that frame's action.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    // The host's part: BepInEx loading the plug-in, the engine's frames and the player's keys and
    // clicks, one command a line from standard input (see the README).
    public static class Program
    {
        public static void Main(string[] args)
        {
            Paths.SetGameFolder(args.Length > 0 ? args[0] : ".");
            Chainloader.Load(typeof(ModMenu.Plugin).Assembly);
            GameHost.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ');
                string action = null;
                if (words[0] == "key")
                {
                    var keys = words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    ZInput.Press(keys.Last(), keys.Take(keys.Length - 1).ToArray());
                }
                else if (words[0] == "wait")
                    Time.realtimeSinceStartup += float.Parse(words[1], CultureInfo.InvariantCulture);
                else if (words[0] == "size")
                {
                    Screen.width = int.Parse(words[1]);
                    Screen.height = int.Parse(words[2]);
                }
                else
                    action = line.Trim();
                // Each line runs two frames, with the action only in the first. The printed text
                // is the second frame's, followed by the game's status.
                Engine.Frame(action);
                Console.WriteLine(Engine.Frame());
                Console.WriteLine(GameHost.Status());
                Console.WriteLine();
            }
        }
    }
}
