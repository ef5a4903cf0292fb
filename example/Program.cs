// The game's part: loads the plug-in as BepInEx would, lays a small sunken crypt above y 3000, plays it and prints
// what happens, then unloads the plug-in.
using System;
using ElviVik;
using HarmonyLib;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every height in the crypt is this floor plus an offset, and the last Place call uses y 20,
    /// far below it, to take the player out of the crypt.
    /// </summary>
    private const float Floor = 3000f;

    private static void Main()
    {
        GameObject host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
        Frames(3);

        // A jagged wall with a scrap bit half buried in it, an unlisted wall whose collider carries a listed name with
        // a bit at its face, and a bit in the open.
        Room room = Prefabs.Room(Room.Theme.SunkenCrypt);
        Prefabs.Block(room, "SunkenKit_int_wall_1x2", "stone_low", new Vector3(0f, Floor + 1f, 3f), new Vector3(3f, 2f, 0.5f));
        Prefabs.Block(room, "SunkenKit_int_wall_4x4", "stone", new Vector3(-4f, Floor + 1f, 3f), new Vector3(3f, 2f, 0.5f));
        // Bits of size 0.6: bit.0 spans z 2.55 to 3.15 and so sits half inside the 1x2 wall (z
        // 2.75 to 3.25), bit.1 ends at z 2.75 on the 4x4 wall's face, and bit.2 stands in the open
        // near the floor.
        MineRock5 pile = Prefabs.ScrapPile(0.6f, new Vector3(0.9f, Floor + 1.3f, 2.85f), new Vector3(-4.9f, Floor + 1.3f, 2.45f), new Vector3(-1.5f, Floor + 0.3f, 0.5f));
        // Hit areas keep the order of the points passed to ScrapPile, so index 1 is the bit at the
        // unlisted wall and index 2 the open one.
        Collider atFace = pile.m_hitAreas[1], open = pile.m_hitAreas[2];
        // Facing +z from z 1.2, a swing probes a 0.5 m sphere at (0, Floor+1, 2.7): it reaches the
        // wall but misses bit.0, whose nearest side lies 0.6 m away along x.
        Player player = Prefabs.Player(new Vector3(0f, Floor, 1.2f), new Vector3(0f, Floor, 3f), Skills.SkillType.Pickaxes);

        // The camera aims at z 2.55, the near face of bit.0 (2.85 less half of 0.6).
        Prefabs.Camera(new Vector3(0.3f, Floor + 1.8f, -1f), new Vector3(0.9f, Floor + 1.3f, 2.55f));

        Console.WriteLine("\n-- LogDetails on for the first scan, then DebugText on for one frame");
        Plugin.LogDetails.Value = true;
        Frames(1);
        Plugin.DebugText.Value = true;
        Frames(1);
        Plugin.DebugText.Value = false;
        Plugin.LogDetails.Value = false;

        Console.WriteLine("\n-- Pickaxe drawn in the crypt, Style Glint");
        Markers(pile, 6);
        Console.WriteLine("\n-- Style Glow");
        Plugin.Style.Value = Plugin.HighlightStyle.Glow;
        Markers(pile, 3);
        Console.WriteLine("\n-- Pickaxe put away");
        // The item is kept so it can be handed back once the put-away case has run.
        ItemDrop.ItemData pickaxe = player.m_rightItem;
        player.m_rightItem = null;
        Markers(pile, 1);
        Console.WriteLine("\n-- Pickaxe drawn again");
        player.m_rightItem = pickaxe;
        Markers(pile, 1);

        Console.WriteLine("\n-- ShowIndicator turned off while the game runs, then on");
        Plugin.HighlightStuckScrap.Value = false;
        Markers(pile, 1);
        Plugin.HighlightStuckScrap.Value = true;

        Console.WriteLine("\n-- Swing at the jagged wall, crosshair on the buried bit, with LogDetails on");
        Plugin.LogDetails.Value = true;
        Swing(player);
        Plugin.LogDetails.Value = false;
        Drops("buried bit", player.transform.position + Vector3.up * 0.5f);

        Console.WriteLine("\n-- Swing at the unlisted wall, crosshair on the bit at its face");
        Place(player, new Vector3(-4f, Floor, 1.2f), new Vector3(-4f, Floor, 3f));
        // Aims at z 2.15, the near face of bit.1, so the crosshair lies on that bit, not on the
        // wall behind it.
        Prefabs.Camera(new Vector3(-3.7f, Floor + 1.8f, -1f), new Vector3(-4.9f, Floor + 1.3f, 2.15f));
        Swing(player);
        // DamageArea deactivates the area it empties, so activeSelf shows whether that bit was
        // mined.
        Console.WriteLine(atFace.name + " still there: " + atFace.gameObject.activeSelf);

        Console.WriteLine("\n-- Mine the bit in the open");
        // The swing sphere then centres at (-1.5, Floor+1, 0.5); bit.2's top at Floor+0.6 lies 0.4
        // m below, inside the 0.5 m radius.
        Place(player, new Vector3(-1.5f, Floor, -1f), new Vector3(-1.5f, Floor, 0.5f));
        Swing(player);
        // DamageArea scatters each drop within m_dropRadius (0.5) of the area's centre, so
        // distances here stay at or under 0.5.
        Drops("open bit", open.bounds.center);

        Console.WriteLine("\n-- Out of the crypt");
        Place(player, new Vector3(0f, 20f, 1.2f), new Vector3(0f, 20f, 3f));
        Markers(pile, 1);

        UnityEngine.Object.Destroy(host);
        // Counts prefixes and transpilers only; postfixes left behind would not show here.
        Console.WriteLine("\nAfter unload: Attack.AddHitPoint patched: " + Patched(typeof(Attack), "AddHitPoint") + ", MineRock5.DamageArea patched: " + Patched(typeof(MineRock5), "DamageArea"));
    }

    // Plays the given number of half seconds and prints each marker after each: the bit it marks (a glow hangs on
    // its bit, a glint floats in front of it), whether it shows, where, and its material's colour.
    private static void Markers(MineRock5 pile, int halfSeconds)
    {
        for (int i = 0; i < halfSeconds; i++)
        {
            // Fifteen frames of 1/30 s make the half second.
            Frames(15);
            int count = 0;
            // FindObjectsOfTypeAll also returns inactive objects, so hidden markers are still
            // listed.
            foreach (Renderer marker in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                // A glow is a child of its bit; a glint is not, so it is matched to the first bit
                // whose centre lies within 1.5 m.
                Collider bit = pile.m_hitAreas.Find(b => marker.transform.IsChildOf(b.transform)) ?? pile.m_hitAreas.Find(b => Vector3.Distance(b.bounds.center, marker.transform.position) < 1.5f);
                Console.WriteLine("t=" + Time.time.ToString("0.0") + " " + marker.name + " on " + bit.name + ": " + (marker.gameObject.activeInHierarchy ? "shown" : "hidden") + " at " + marker.transform.position + ", colour " + marker.sharedMaterial.GetColor("_TintColor"));
                count++;
            }

            if (count == 0)
            {
                Console.WriteLine("t=" + Time.time.ToString("0.0") + " no markers");
            }
        }
    }

    private static void Place(Player player, Vector3 feet, Vector3 facing)
    {
        player.transform.position = feet;
        player.transform.rotation = Prefabs.Facing(facing - feet);
    }

    private static void Swing(Player player)
    {
        // One frame runs first so per-frame work sees the player's new place before the attack.
        Frames(1);
        foreach (Attack.HitPoint hit in new Attack { m_character = player, m_weapon = player.GetCurrentWeapon() }.DoMeleeAttack())
        {
            Console.WriteLine("Hit went to " + hit.go.name + ", collider " + hit.collider.name + " at " + hit.point);
        }
    }

    // Prints the drops of the last hit and removes them, so the next print starts afresh.
    private static void Drops(string what, Vector3 near)
    {
        // All drops in the world are listed, not only those of one hit; destroying them keeps the
        // next call from listing them again.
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
        // A method never patched yields null info, read as not patched.
        return info != null && info.Prefixes.Count + info.Transpilers.Count > 0;
    }
}
