// Stand-in for the maker's mod hub, another plug-in: it keeps an entry for each mod that registers, says so
// through that mod's log, and drops it again.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EvbetraModHub
{
    public static class Hub
    {
        // One entry per calling mod, so Unregister needs no arguments.
        private static readonly Dictionary<Assembly, string> Mods = new Dictionary<Assembly, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(string guid, string name, string version, ConfigFile config, ManualLogSource log, Harmony harmony, object extra1, object extra2, object extra3)
        {
            Mods[Assembly.GetCallingAssembly()] = guid;
            log.LogInfo("Mod hub: registered " + name + " " + version + " (" + guid + ").");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Unregister()
        {
            Mods.Remove(Assembly.GetCallingAssembly());
        }
    }
}
