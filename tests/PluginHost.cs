using System;
using System.IO;
using BepInEx;
using CyriBex.Travel;
using UnityEngine;

namespace CyriBex.Travel.Tests
{
    /// <summary>Loads the plug-in as the host does, over a fresh config folder; Dispose unloads it.</summary>
    public sealed class PluginHost : IDisposable
    {
        public readonly GameObject Host;

        public PluginHost()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Host = new GameObject("host");
            Host.AddComponent<TravelPlugin>();
        }

        /// <summary>Spawns a player as the game does (view, body, collider) and makes it the local one.</summary>
        public static Player SpawnLocalPlayer()
        {
            var go = new GameObject("player");
            go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
            return Player.m_localPlayer = go.AddComponent<Player>();
        }

        public void Dispose() => UnityEngine.Object.Destroy(Host);
    }
}
