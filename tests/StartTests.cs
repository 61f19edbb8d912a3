/*
 * Starts the plugin on a host object against a temporary config file that holds retired keys. It
 * checks that the keys are dropped from the saved file, that Player.GetRunSpeedFactor is patched
 * while the host lives, and that no postfix is left on it after the host is destroyed. Parallel
 * test runs are turned off for the whole assembly, because tests share static game singletons,
 * Harmony patches and BepInEx paths.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using CyriBex.Travel;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriBex.Travel.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostStartRunsInitPatchesAndDropsRetiredKeys()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(Paths.ConfigPath, TravelPlugin.Guid + ".cfg");
            // Retired keys sit in both sections so the test can check that each is dropped.
            File.WriteAllText(file, "[Travel]\nweather_bar = true\npaved_road_bonus = 0.2\n\n[Settings]\nminimap = true\ncluster_radius = 4\n");
            MethodBase run = AccessTools.Method(typeof(Player), "GetRunSpeedFactor");

            var host = new GameObject("host");
            // Adding the component to an active object runs its Awake at once, so the file is
            // already rewritten by the next line.
            host.AddComponent<TravelPlugin>();

            string saved = File.ReadAllText(file);
            Assert.DoesNotContain("weather_bar", saved);
            Assert.DoesNotContain("minimap", saved);
            Assert.DoesNotContain("cluster_radius", saved);
            Assert.NotNull(Harmony.GetPatchInfo(run));
            Object.Destroy(host);
            // After destroy, the patch info is either gone or has no postfixes.
            Assert.True(Harmony.GetPatchInfo(run) is not { Postfixes.Count: > 0 });
        }
    }
}
