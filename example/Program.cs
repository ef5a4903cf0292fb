// The game's part: loads the plug-in as BepInEx would, plays a few frames, then unloads it.
using System;
using ElviVik;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        GameObject host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
        Frames(3);
        UnityEngine.Object.Destroy(host);
        Console.WriteLine("After unload: Attack.AddHitPoint patched: " + Patched(typeof(Attack), "AddHitPoint") + ", MineRock5.DamageArea patched: " + Patched(typeof(MineRock5), "DamageArea"));
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Step(1f / 30f);
        }
    }

    internal static bool Patched(Type type, string method)
    {
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return info != null && (info.Prefixes.Count > 0 || info.Transpilers.Count > 0);
    }
}
