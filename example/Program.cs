// The example host: does the host's part only. BepInEx's chainloader loads the plugins from the
// plugins folder, the game stand-in starts its co-op hub, and the frame loop runs three seconds.
using System;
using System.IO;
using BepInEx.Bootstrap;
using Rewired;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int players = args.Length > 0 ? int.Parse(args[0]) : 4;
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
            // Rewired starts after the plugins, so their player expansion applies to its start.
            ReInput.Initialize();
            Hub.Start(players);
            for (int second = 1; second <= 3; second++)
            {
                EngineLoop.RunFor(1f);
                Console.WriteLine("[Host] " + second + " s, frame " + Time.frameCount + ": "
                    + PlayerFarming.players.Count + " players");
            }
            return 0;
        }
    }
}
