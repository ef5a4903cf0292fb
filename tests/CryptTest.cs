using System;
using System.IO;
using ElviVik;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The stand-in world is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviVik.Tests
{
    // Loads the plug-in as BepInEx does, catches what it writes, and clears the world afterwards.
    public abstract class CryptTest : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected GameObject Host;

        protected CryptTest()
        {
            Console.SetOut(Output);
        }

        protected Plugin Load(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config ?? string.Empty);
            Host = new GameObject("BepInEx_Manager");
            return Host.AddComponent<Plugin>();
        }

        protected static void Frames(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f)
            {
                Time.Step(1f / 30f);
            }
        }

        protected static bool Patched(Type type, string method)
        {
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
            return info != null && info.Prefixes.Count + info.Transpilers.Count > 0;
        }

        public void Dispose()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                UnityEngine.Object.Destroy(go);
            }

            Console.SetOut(_console);
            File.Delete(ConfigPath);
        }
    }
}
