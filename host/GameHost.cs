// The start (host program): lays out a game folder, loads the plugins through the BepInEx stand-in and runs frames of an empty level.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

namespace Host
{
    public static class GameHost
    {
        private static readonly string[] PluginFiles =
            { "REPOLib.dll", "MenuLib.dll", "GalriNor.CompanionPlugin.dll", "NorsaVel.dll", "extractionpointconfirmbutton_assets" };

        // A new plugin folder gets every plugin; later runs refresh only the plugins still there,
        // so a plugin the user removed stays removed, as in a real install.
        public static void Layout(string gameFolder)
        {
            Paths.SetRoot(gameFolder);
            bool fresh = !Directory.Exists(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (var file in PluginFiles)
            {
                string target = Path.Combine(Paths.PluginPath, file);
                if (fresh || File.Exists(target)) File.Copy(Path.Combine(AppContext.BaseDirectory, file), target, true);
            }
        }

        public static void Load(string gameFolder)
        {
            Paths.SetRoot(gameFolder);
            PhotonStandIn.Reset();
            GameStandIn.StartEmptyLevel();
            Chainloader.LoadPlugins(Paths.PluginPath);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game"));
            GameHost.Layout(game);
            GameHost.Load(game);
            EngineLoop.Run(3f);
            Console.WriteLine($"Host: ran 3 s of an empty level. Edit the .cfg files in {Paths.ConfigPath} and run again.");
            return 0;
        }
    }
}
