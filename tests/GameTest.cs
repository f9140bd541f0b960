// The tests' host: loads both plugins once through the stand-in chainloader, as BepInEx does, so
// every test goes through the hooks that the plugins' Awake registered, and gives each test a
// fresh co-op hub and the log lines written while it ran.
using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using Rewired;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace COTLMP.Tests
{
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<PluginHost>
    {
    }

    public sealed class PluginHost
    {
        public static readonly StringBuilder Output = new StringBuilder();
        public static string LoadLog;

        public PluginHost()
        {
            Console.SetOut(new StringWriter(Output));
            Chainloader.LoadPlugins(AppContext.BaseDirectory);
            ReInput.Initialize();
            LoadLog = Output.ToString();
        }
    }

    [Collection("Game")]
    public abstract class GameTest
    {
        protected GameTest()
        {
            EngineLoop.ResetScene();
            PluginHost.Output.Clear();
        }

        /// <summary>What the plugins and the game logged since the test began.</summary>
        protected static string Log => PluginHost.Output.ToString();

        /// <summary>Starts the co-op hub with that many players, P1 being the Lamb.</summary>
        protected static CoopManager StartHub(int players)
        {
            return Example.Hub.Start(players);
        }

        /// <summary>
        /// A session that starts solo (so the plugin's CoopManager.Start hook drops the extra
        /// slots an earlier session wanted back), then that many players join and settle.
        /// </summary>
        protected static void Session(int players)
        {
            CoopManager.CoopActive = false;
            StartHub(1);
            Frames(1);
            for (int slot = 1; slot < players; slot++) CoopManager.Instance.SpawnCoopPlayer(slot, false);
            Frames(60);
        }

        /// <summary>Calls a game method by name, as the game itself would, public or not.</summary>
        protected static object CallGame(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);
        }

        protected static PlayerFarming Player(int slot)
        {
            return PlayerFarming.players.Find(p => p != null && p.playerID == slot);
        }

        protected static void Frames(int count = 1)
        {
            EngineLoop.Step(count);
        }

        /// <summary>Holds the key for one frame, then releases it.</summary>
        protected static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Frames();
            Input.SetKey(key, false);
            Frames();
        }
    }
}
