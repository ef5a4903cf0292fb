// The game's part: loads the plug-in as BepInEx would, lays a small sunken crypt above y 3000, plays it and prints
// what happens, then unloads the plug-in.
using System;
using System.Collections.Generic;
using ElviVik;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    private const float Floor = 3000f;

    private static void Main()
    {
        GameObject host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
        Frames(3);

        // A jagged wall with a scrap bit half buried in it, an unlisted wall whose collider carries a listed name with
        // a bit at its face, and a bit in the open.
        Room room = Prefabs.Room(Room.Theme.SunkenCrypt);
        Collider jagged = Prefabs.Block(room, "SunkenKit_int_wall_1x2", "stone_low", new Vector3(0f, Floor + 1f, 3f), new Vector3(3f, 2f, 0.5f));
        Collider unlisted = Prefabs.Block(room, "SunkenKit_int_wall_4x4", "stone", new Vector3(-4f, Floor + 1f, 3f), new Vector3(3f, 2f, 0.5f));
        MineRock5 pile = Prefabs.ScrapPile(0.6f, new Vector3(0.9f, Floor + 1.3f, 2.85f), new Vector3(-4.9f, Floor + 1.3f, 2.45f), new Vector3(-1.5f, Floor + 0.3f, 0.5f));
        Collider buried = pile.m_hitAreas[0], atFace = pile.m_hitAreas[1], open = pile.m_hitAreas[2];
        Player player = Prefabs.Player(new Vector3(0f, Floor, 1.2f), new Vector3(0f, Floor, 3f), Skills.SkillType.Pickaxes);

        Console.WriteLine("\n-- Swing at the jagged wall, crosshair on the buried bit");
        Prefabs.Camera(new Vector3(0.3f, Floor + 1.8f, -1f), new Vector3(0.9f, Floor + 1.3f, 2.55f));
        Swing(player);
        Drops("buried bit", player.transform.position + Vector3.up * 0.5f);

        Console.WriteLine("\n-- Swing at the unlisted wall, crosshair on the bit at its face");
        Place(player, new Vector3(-4f, Floor, 1.2f), new Vector3(-4f, Floor, 3f));
        Prefabs.Camera(new Vector3(-3.7f, Floor + 1.8f, -1f), new Vector3(-4.9f, Floor + 1.3f, 2.15f));
        Swing(player);
        Console.WriteLine(atFace.name + " still there: " + atFace.gameObject.activeSelf);

        Console.WriteLine("\n-- Mine the bit in the open");
        Place(player, new Vector3(-1.5f, Floor, -1f), new Vector3(-1.5f, Floor, 0.5f));
        Swing(player);
        Drops("open bit", open.bounds.center);

        UnityEngine.Object.Destroy(host);
        Console.WriteLine("\nAfter unload: Attack.AddHitPoint patched: " + Patched(typeof(Attack), "AddHitPoint") + ", MineRock5.DamageArea patched: " + Patched(typeof(MineRock5), "DamageArea"));
    }

    private static void Place(Player player, Vector3 feet, Vector3 facing)
    {
        player.transform.position = feet;
        player.transform.rotation = Prefabs.Facing(facing - feet);
    }

    private static void Swing(Player player)
    {
        Frames(1);
        foreach (Attack.HitPoint hit in new Attack { m_character = player, m_weapon = player.GetCurrentWeapon() }.DoMeleeAttack())
        {
            Console.WriteLine("Hit went to " + hit.go.name + ", collider " + hit.collider.name + " at " + hit.point);
        }
    }

    // Prints the drops of the last hit and removes them, so the next print starts afresh.
    private static void Drops(string what, Vector3 near)
    {
        foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
        {
            Console.WriteLine("Drop of the " + what + ": " + drop.name + " at " + drop.transform.position + ", " + Vector3.Distance(drop.transform.position, near).ToString("0.00") + " m from " + near);
            UnityEngine.Object.Destroy(drop.gameObject);
        }
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Step(1f / 30f);
        }
    }

    private static bool Patched(Type type, string method)
    {
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return info != null && info.Prefixes.Count + info.Transpilers.Count > 0;
    }
}
