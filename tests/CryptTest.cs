using System;
using System.Collections.Generic;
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
        protected Room Room;
        protected Collider Wall;
        protected MineRock5 Pile;
        protected Collider Buried;
        protected Collider Open;
        protected Player Player;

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

        // A jagged wall with a bit half buried in it and a bit in the open; the player faces the wall with a pickaxe,
        // the camera behind them aims at the buried bit.
        protected void LayCrypt(float floor = 3000f)
        {
            Room = Prefabs.Room(global::Room.Theme.SunkenCrypt);
            Wall = Prefabs.Block(Room, "SunkenKit_int_wall_1x2", "stone_low", new Vector3(0f, floor + 1f, 3f), new Vector3(3f, 2f, 0.5f));
            Pile = Prefabs.ScrapPile(0.6f, new Vector3(0.9f, floor + 1.3f, 2.85f), new Vector3(-1.5f, floor + 0.3f, 0.5f));
            Buried = Pile.m_hitAreas[0];
            Open = Pile.m_hitAreas[1];
            Player = Prefabs.Player(new Vector3(0f, floor, 1.2f), new Vector3(0f, floor, 3f), Skills.SkillType.Pickaxes);
            Prefabs.Camera(new Vector3(0.3f, floor + 1.8f, -1f), new Vector3(0.9f, floor + 1.3f, 2.55f));
        }

        protected List<Attack.HitPoint> Swing(Character who = null)
        {
            Time.Step(1f / 30f);
            Humanoid swinger = (Humanoid)(who ?? Player);
            return new Attack { m_character = swinger, m_weapon = swinger.GetCurrentWeapon() }.DoMeleeAttack();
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
