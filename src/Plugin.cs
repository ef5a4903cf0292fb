/*
 * Lets a pickaxe swing in a Sunken Crypt mine a buried scrap pile that sits under the crosshair,
 * and moves that pile's loot to the player when crypt blocks stand between the drop point and the
 * player's chest. Awake binds the config, builds the jagged-block lookup and installs two Harmony
 * patches. A prefix on Attack.AddHitPoint swaps a hit on a jagged block for the pile bit found by
 * a camera ray. A transpiler on MineRock5.DamageArea routes the loot centre through DropCentre.
 * Blocks and Piles classify colliders and rocks through instance-ID caches. Both patches do
 * nothing unless Enabled is on and the player stands above DungeonHeight.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace ElviVik
{
    /// <summary>
    /// BepInEx entry point; it owns the config entries and helpers that the other classes read
    /// through static fields.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the key for the mod hub and as the prefix of the Harmony id.
        /// </summary>
        public const string Guid = "melmeria.valheim.unreachablescrap";
        public const string PluginName = "Melmeria's Unreachable Scrap";
        public const string PluginVersion = "1.0.2";
        public const string PluginAuthor = "Evbetra(With_ClaudeAI)";
        internal const string LogTag = "[ElviVik] ";
        /// <summary>
        /// Compared by exact equality with the name of the prefab a networked rock was spawned
        /// from, in Piles.IsCryptPile.
        /// </summary>
        internal const string PileName = "mudpile2_frac";
        // The jagged blocks around loose scrap, Kit pieces only. Every other crypt block stays solid.
        // Each entry is prefabname/part: the block's own prefab name (not the piece name shown in build menus) and
        // the name of the collider on it your swing actually hits.
        internal const string JaggedList = "SunkenKit_int_wall_1x2/stone_low, SunkenKit_int_wall_2x4/stone";
        /// <summary>
        /// Rebuild adds this pair whatever JaggedList holds, so the crypt floor always counts as
        /// jagged.
        /// </summary>
        internal const string FloorBlock = "SunkenKit_int_floor_4x4/stone";
        /// <summary>
        /// Metres added past the camera-to-chest distance to give the crosshair ray its length; a
        /// camera 2.5 m from the chest gives a 6.5 m ray.
        /// </summary>
        internal const float CrosshairReach = 4f;
        // The dungeons sit this far above the world. Everything this mod does to the game lives above that height
        // and stops below it.
        internal const float DungeonHeight = 3000f;

        /// <summary>
        /// Set in Awake and null before it, which is why OnDestroy checks it before logging.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LogDetails;
        internal static ConfigEntry<bool> HighlightStuckScrap;
        internal static ConfigEntry<bool> DebugText;
        internal static ConfigEntry<HighlightStyle> Style;
        internal static ConfigEntry<Color> HighlightColour;
        internal static ConfigEntry<float> HighlightDistance;
        internal static ConfigEntry<float> HighlightBrightness;
        internal static ConfigEntry<float> HighlightSpeed;
        /// <summary>
        /// Built in Awake; the crosshair ray, the diagnostic overlap and the loot line-of-sight ray
        /// all use this one mask.
        /// </summary>
        internal static int SolidAndPileMask;
        private Harmony _harmony;

        internal enum HighlightStyle
        {
            Glint,
            Glow
        }

        /// <summary>
        /// Config is bound before the patches go in, because Prefix and DropCentre read
        /// LogDetails.Value without a null check.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Turns the whole mod on or off. Off, every swing and every drop is exactly as in the normal game.");
            DebugText = Config.Bind("General", "DebugText", false,
                "Shows on screen what the stuck scrap indicator is doing, for finding problems. A panel below the hotbar lists each marked scrap bit and why the bit under your crosshair is or isn't marked; on screen, a cyan number marks each bit, yellow + its visible spots and a red * the glint while it is drawn.");
            LogDetails = Config.Bind("General", "LogDetails", false,
                "Writes each reach and each moved drop to the log. It also names other crypt blocks your swing lands on next to scrap, which helps when reporting scrap that still can't be reached.");
            HighlightStuckScrap = Config.Bind("Scrap Indicator", "ShowIndicator", true,
                "Shows where stuck crypt scrap is, so you can find it. Only while you hold a pickaxe and are close by, and only for stuck bits you can mine (bits with some part showing); scrap in the open is left as it is.");
            Style = Config.Bind("Scrap Indicator", "Style", HighlightStyle.Glint,
                "How the indicator looks. Glint: now and then a small sparkle flashes on the part of the scrap you can see. Glow: a soft, slowly pulsing glow over the scrap.");
            HighlightColour = Config.Bind("Scrap Indicator", "Colour", new Color(1f, 0.62f, 0.2f, 1f),
                "The colour of the glints or glow on stuck scrap.");
            HighlightDistance = Config.Bind("Scrap Indicator", "Distance", 8f, new ConfigDescription(
                "How close you need to be for the indicator to show, in metres. It fades in over the last 2 m.", new AcceptableValueRange<float>(3f, 15f)));
            HighlightBrightness = Config.Bind("Scrap Indicator", "Brightness", 1f, new ConfigDescription(
                "How bright the glints or glow are. 1 is the normal strength; lower is subtler, higher stands out more.", new AcceptableValueRange<float>(0.2f, 3f)));
            HighlightSpeed = Config.Bind("Scrap Indicator", "Speed", 1f, new ConfigDescription(
                "How fast the glints come and go, or how fast the glow pulses. 1 is the normal speed; 2 is twice as fast, 0.5 half as fast.", new AcceptableValueRange<float>(0.25f, 4f)));
            // Turning the indicator on or off, or switching its style, clears Markers.
            HighlightStuckScrap.SettingChanged += (s, e) => Markers.Clear();
            Style.SettingChanged += (s, e) => Markers.Clear();
            SolidAndPileMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
            // Builds the pair sets before any patch can ask Blocks.Of for a collider's kind.
            Blocks.Rebuild();
            // Blocks.Work returns CryptOther only while LogDetails is on, so cached kinds go stale
            // when it changes and must be rebuilt.
            LogDetails.SettingChanged += (s, e) => Blocks.Rebuild();

            // The random 8-hex suffix gives each instance its own Harmony id, so UnpatchSelf in
            // OnDestroy removes only this instance's patches.
            _harmony = new Harmony(Guid + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8));

            try
            {
                // A hub failure only logs a warning; patching still goes ahead below.
                EvbetraModHub.Hub.Register(Guid, PluginName, PluginVersion, Config, Logger, _harmony, null, null, null);
            }
            catch (Exception ex)
            {
                Log.LogWarning(LogTag + "Mod hub: could not add " + PluginName + ": " + ex.Message);
            }

            // Each Patch returns false when the game method is missing or its shape differs, and
            // that result is logged on the next line.
            bool reach = Reach.Patch(_harmony);
            bool loot = Loot.Patch(_harmony);
            Log.LogInfo(LogTag + PluginName + " " + PluginVersion + " loaded (reach " + (reach ? "patched" : "NOT patched") + ", loot " + (loot ? "patched" : "NOT patched") + "; jagged blocks: " + Blocks.Describe() + ").");
        }

        private void Update()
        {
            Markers.Tick();
        }

        private void OnGUI()
        {
            if (DebugText != null && DebugText.Value)
            {
                Markers.DebugGui();
            }
        }

        /// <summary>
        /// Markers are cleared first, then the hub entry is removed, then the patches are taken out
        /// if Awake got as far as making the Harmony instance.
        /// </summary>
        private void OnDestroy()
        {
            Markers.Clear();

            try
            {
                EvbetraModHub.Hub.Unregister();
            }
            catch (Exception ex)
            {
                // The log may already be gone.
                if (Log != null)
                {
                    Log.LogWarning(LogTag + "Mod hub: " + ex.Message);
                }
            }

            if (_harmony == null)
            {
                return;
            }

            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// False until Awake has bound Enabled, so the patched code passes every call through
        /// unchanged before then.
        /// </summary>
        internal static bool On()
        {
            return Enabled != null && Enabled.Value;
        }

        /// <summary>
        /// Strips a "(Clone)" suffix and then one trailing " (n)" group:
        /// "SunkenKit_int_wall_2x4(Clone)" gives "SunkenKit_int_wall_2x4", and "X (3)" gives "X".
        /// Only the last group goes, so "X (1) (2)" gives "X (1)". Null gives an empty string.
        /// </summary>
        internal static string Clean(string name)
        {
            if (name == null)
            {
                return string.Empty;
            }

            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0)
            {
                name = name.Substring(0, clone);
            }

            name = name.Trim();
            if (name.EndsWith(")", StringComparison.Ordinal))
            {
                int open = name.LastIndexOf(" (", StringComparison.Ordinal);
                // open > 0 keeps a name that begins with " (" as it is, rather than cutting it to
                // nothing.
                if (open > 0)
                {
                    name = name.Substring(0, open);
                }
            }

            return name;
        }

        /// <summary>
        /// Gives "?" when there is no collider or it has no parent; this result forms the prefab
        /// half of a Blocks pair key.
        /// </summary>
        internal static string ParentName(Collider c)
        {
            return c != null && c.transform.parent != null ? Clean(c.transform.parent.name) : "?";
        }

        internal static bool InCryptRoom(Collider c)
        {
            // GetComponentInParent also checks the collider's own object, so the nearest Room at
            // or above it decides.
            Room room = c.GetComponentInParent<Room>();
            return room != null && room.m_theme == Room.Theme.SunkenCrypt;
        }

        /// <summary>
        /// A point 1.2 m above the character's origin, used as the line-of-sight origin for loot
        /// and as the reference for reach.
        /// </summary>
        internal static Vector3 Chest(Component who)
        {
            return who.transform.position + Vector3.up * 1.2f;
        }
    }

    // The blocks a pickaxe can still reach. List "<block prefab>/<collider>, <block prefab>/<collider>, ..."; the
    // prefab is the object's own name (build menus show the friendlier piece name instead). Only colliders inside a
    // crypt room of Valheim's own are ever affected, whatever the list says.
    internal static class Blocks
    {
        /// <summary>
        /// None leaves a swing alone. CryptOther is a crypt block that is only reported. Jagged is
        /// a block whose hit may be redirected to scrap.
        /// </summary>
        internal enum Kind : byte
        {
            None,
            CryptOther,
            Jagged
        }

        /// <summary>
        /// Full "prefab/collider" keys. Rebuild replaces both sets with new ones rather than
        /// changing them in place.
        /// </summary>
        private static HashSet<string> _pairs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Collider names alone, taken from the pairs, giving Work a cheap first filter before any
        /// component lookups.
        /// </summary>
        private static HashSet<string> _parts = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Parses JaggedList: " SunkenKit_int_wall_2x4 / stone" becomes
        /// "SunkenKit_int_wall_2x4/stone". Entries with no slash, or a slash at the very start or
        /// end, are dropped.
        /// </summary>
        internal static void Rebuild()
        {
            HashSet<string> pairs = new HashSet<string>(StringComparer.Ordinal);
            foreach (string element in Plugin.JaggedList.Split(','))
            {
                string pair = element.Trim();
                int slash = pair.IndexOf('/');
                if (slash <= 0 || slash == pair.Length - 1)
                {
                    continue;
                }

                pairs.Add(pair.Substring(0, slash).Trim() + "/" + pair.Substring(slash + 1).Trim());
            }

            pairs.Add(Plugin.FloorBlock);

            HashSet<string> parts = new HashSet<string>(StringComparer.Ordinal);
            foreach (string pair in pairs)
            {
                // Takes everything after the first slash, so for "A/b/c" the part is "b/c".
                parts.Add(pair.Substring(pair.IndexOf('/') + 1));
            }

            bool changed = !pairs.SetEquals(_pairs);
            _pairs = pairs;
            _parts = parts;
            // Cleared on every rebuild, because cached kinds depend on both the sets and
            // LogDetails.
            Cache.Clear();
            // Markers are told to forget only when the set of pairs really differs.
            if (changed)
            {
                Markers.Forget();
            }
        }

        internal static string Describe()
        {
            return _pairs.Count == 0 ? "none" : string.Join(", ", _pairs);
        }

        private static readonly Dictionary<int, Kind> Cache = new Dictionary<int, Kind>();
        /// <summary>
        /// When the cache reaches this size it is emptied completely rather than trimmed.
        /// </summary>
        private const int CacheLimit = 8192;

        /// <summary>
        /// Computes a collider's kind once per instance ID and reuses it until Rebuild runs or the
        /// cache fills up.
        /// </summary>
        internal static Kind Of(Collider c)
        {
            int id = c.GetInstanceID();
            Kind result;
            if (Cache.TryGetValue(id, out result))
            {
                return result;
            }

            result = Work(c);
            if (Cache.Count >= CacheLimit)
            {
                Cache.Clear();
            }

            Cache[id] = result;
            return result;
        }

        private static Kind Work(Collider c)
        {
            bool known = _parts.Contains(c.name);
            // The fast path: an unlisted collider name with logging off is None without touching
            // any components.
            if (!known && !Plugin.LogDetails.Value)
            {
                return Kind.None;
            }

            if (c.transform.parent == null || !Plugin.InCryptRoom(c))
            {
                return Kind.None;
            }

            // Valheim block colliders are never destructible; if it is, this is something another mod owns.
            if (c.GetComponentInParent<IDestructible>() != null)
            {
                return Kind.None;
            }

            // A listed collider name under a prefab outside the list comes out as CryptOther. For
            // example, "stone" on SunkenKit_int_wall_1x2 is not a pair here, because that prefab
            // is listed with stone_low.
            if (known && _pairs.Contains(Plugin.ParentName(c) + "/" + c.name))
            {
                return Kind.Jagged;
            }

            return Kind.CryptOther;
        }
    }

    // Recognising the loose scrap pile.
    internal static class Piles
    {
        /// <summary>
        /// Only final answers are stored; a rock whose ZDO or scene isn't ready yet is not cached.
        /// </summary>
        private static readonly Dictionary<int, bool> Cache = new Dictionary<int, bool>();
        private const int CacheLimit = 4096;

        internal static bool IsCryptPile(MineRock5 rock)
        {
            if (rock == null)
            {
                return false;
            }

            int id = rock.GetInstanceID();
            bool result;
            if (Cache.TryGetValue(id, out result))
            {
                return result;
            }

            // The ZNetView may be on the rock itself or on a parent.
            ZNetView view = rock.GetComponent<ZNetView>() ?? rock.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || ZNetScene.instance == null)
            {
                return false; // not decided yet; the next hit asks again
            }

            // The prefab the networked object was spawned from, whatever rock the hit used.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            result = prefab != null && prefab.name == Plugin.PileName;
            if (Cache.Count >= CacheLimit)
            {
                Cache.Clear();
            }

            Cache[id] = result;
            return result;
        }

        /// <summary>
        /// Gives back the same collider when a MineRock5 at or above it is a crypt pile, otherwise
        /// null. A null collider gives null.
        /// </summary>
        internal static Collider BitOf(Collider c)
        {
            return c != null && IsCryptPile(c.GetComponentInParent<MineRock5>()) ? c : null;
        }
    }

    internal static class Reach
    {
        /// <summary>
        /// Compiled readers for Attack fields, built in Patch; each is null when its field is not
        /// found.
        /// </summary>
        private static Func<Attack, object> _character;
        private static Func<Attack, object> _weapon;
        private static Func<Attack, object> _pickaxeSpecial;
        /// <summary>
        /// Makes sure only the first exception is logged; later ones pass silently.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// These three remember the crosshair result for one swing, keyed by the Attack object and
        /// the frame number.
        /// </summary>
        private static int _swingFrame = -1;
        private static Attack _swing;
        private static Collider _swingBit;
        private static int _diagFrame = -1;
        private static Attack _diagSwing;
        /// <summary>
        /// Buffer for the diagnostic overlap; at most 256 colliders are looked at per query.
        /// </summary>
        private static readonly Collider[] DiagNear = new Collider[256];

        internal static bool Patch(Harmony h)
        {
            var method = AccessTools.Method(typeof(Attack), "AddHitPoint");
            _character = Getter("m_character");
            _weapon = Getter("m_weapon");
            _pickaxeSpecial = Getter("m_pickaxeSpecial");
            var p = method?.GetParameters();
            // Prefix binds go, collider, point and multiCollider by name as ref parameters, so the
            // parameter count and these positions are checked first. If anything differs, the
            // patch is skipped instead of risking a bad binding.
            if (method == null || _character == null || _weapon == null || _pickaxeSpecial == null || p.Length != 6
                || p[1].ParameterType != typeof(GameObject) || p[2].ParameterType != typeof(Collider)
                || p[3].ParameterType != typeof(Vector3) || p[5].ParameterType != typeof(bool))
            {
                Plugin.Log.LogError(Plugin.LogTag + "Attack.AddHitPoint not found or changed in this game version; reaching stuck scrap is off.");
                return false;
            }

            h.Patch(method, prefix: new HarmonyMethod(typeof(Reach), nameof(Prefix)));
            return true;
        }

        /// <summary>
        /// Runs only with LogDetails on. It logs the block the swing touched, that block's kind and
        /// its distance from the chest, and the nearest crypt pile bit within 3 m of the hit point.
        /// </summary>
        private static void Diagnose(Attack swing, Collider collider, Vector3 point)
        {
            // One swing brings several colliders through here; report each swing once per frame.
            if (ReferenceEquals(swing, _diagSwing) && Time.frameCount == _diagFrame)
            {
                return;
            }

            Component who = _character.Invoke(swing) as Component;
            if (who == null || !ReferenceEquals(who, Player.m_localPlayer) || who.transform.position.y < Plugin.DungeonHeight)
            {
                return;
            }

            ItemDrop.ItemData weapon = _weapon.Invoke(swing) as ItemDrop.ItemData;
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes)
            {
                return;
            }

            // The swing is marked as reported only after it passes the player and pickaxe checks,
            // so a rejected swing is checked again on each collider.
            _diagSwing = swing;
            _diagFrame = Time.frameCount;
            const float near = 3f;
            float best = float.MaxValue;
            string name = string.Empty;
            int count = Physics.OverlapSphereNonAlloc(point, near, DiagNear, Plugin.SolidAndPileMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider candidate = Piles.BitOf(DiagNear[i]);
                if (candidate == null)
                {
                    continue;
                }

                // The distance is measured to the bit's closest point, not its centre, so a large
                // bit counts as near when any part of it is close.
                float distance = Vector3.Distance(point, ClosestPoint(candidate, point));
                if (distance < best)
                {
                    best = distance;
                    name = candidate.name;
                }
            }

            Plugin.Log.LogInfo(Plugin.LogTag + "Swing touched " + Plugin.ParentName(collider) + "/" + collider.name
                + " (" + Blocks.Of(collider) + ", " + Vector3.Distance(Plugin.Chest(who), point).ToString("0.00") + " m from chest)"
                + (best < float.MaxValue ? "; nearest crypt scrap bit " + name + " at " + best.ToString("0.00") + " m" : "; no crypt scrap within " + near.ToString("0") + " m"));
        }

        private static Func<Attack, object> Getter(string name)
        {
            var field = AccessTools.Field(typeof(Attack), name);
            if (field == null)
            {
                return null;
            }

            // Owning the method by Attack with skip-visibility on lets the generated code read
            // private fields directly.
            var method = new DynamicMethod("ElviVik_get_" + name, typeof(object),
                new[] { typeof(Attack) }, typeof(Attack), true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            // Value-type fields are boxed to fit the object return; the bool cast in Prefix
            // unboxes m_pickaxeSpecial.
            if (field.FieldType.IsValueType)
            {
                il.Emit(OpCodes.Box, field.FieldType);
            }

            il.Emit(OpCodes.Ret);
            return (Func<Attack, object>)method.CreateDelegate(typeof(Func<Attack, object>));
        }

        // Called for each collider a swing hits, crosshair or not.
        private static void Prefix(Attack __instance, ref GameObject go, ref Collider collider, ref Vector3 point, ref bool multiCollider)
        {
            // Cheap checks come first; the reflection readers and the raycast run only for
            // colliders that Blocks marks as something other than None.
            if (collider == null || !Plugin.On())
            {
                return;
            }

            try
            {
                if (Plugin.LogDetails.Value)
                {
                    Diagnose(__instance, collider, point);
                }

                Blocks.Kind kind = Blocks.Of(collider);
                if (kind == Blocks.Kind.None)
                {
                    return;
                }

                Component who = _character.Invoke(__instance) as Component;
                if (who == null || !ReferenceEquals(who, Player.m_localPlayer))
                {
                    return;
                }

                ItemDrop.ItemData weapon = _weapon.Invoke(__instance) as ItemDrop.ItemData;
                if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes)
                {
                    return;
                }

                // Only inside the dungeons.
                if (who.transform.position.y < Plugin.DungeonHeight)
                {
                    return;
                }

                Collider bit = CrosshairBit(__instance, who);
                if (bit == null)
                {
                    return;
                }

                // This message is written without checking LogDetails. CryptOther arises either
                // with logging on or from a listed collider name under an unlisted prefab.
                if (kind != Blocks.Kind.Jagged)
                {
                    Plugin.Log.LogInfo(Plugin.LogTag + "Swing landed on " + Plugin.ParentName(collider) + "/" + collider.name
                        + " next to a crypt scrap bit. That block is not on the jagged-block list, so the swing was left as normal.");
                    return;
                }

                MineRock5 target = bit.GetComponentInParent<MineRock5>();
                Vector3 closest = ClosestPoint(bit, point);
                if (Plugin.LogDetails.Value)
                {
                    Plugin.Log.LogInfo(Plugin.LogTag + "Swing on " + Plugin.ParentName(collider) + "/" + collider.name
                        + " handed to scrap bit " + bit.name + " (" + Vector3.Distance(point, closest).ToString("0.00") + " m away).");
                }

                Markers.Flash(bit);
                // Rewriting the ref arguments makes the game treat this hit as one on the pile bit
                // at the bit's point nearest the original hit.
                go = target.gameObject;
                collider = bit;
                point = closest;
                // The multi-collider flag takes the swing's own pickaxe special value.
                multiCollider = (bool)_pickaxeSpecial.Invoke(__instance);
            }
            catch (Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning(Plugin.LogTag + "Reach check failed, swings stay as normal: " + e);
                }
            }
        }

        // The crypt scrap bit under the centre ray out of the player's camera, up to a few metres past the chest.
        // The ray is shared between the per-collider calls of one swing.
        private static Collider CrosshairBit(Attack swing, Component who)
        {
            if (ReferenceEquals(swing, _swing) && Time.frameCount == _swingFrame)
            {
                return _swingBit;
            }

            _swing = swing;
            _swingFrame = Time.frameCount;
            _swingBit = null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                return null;
            }

            float along = Vector3.Distance(cam.position, Plugin.Chest(who)) + Plugin.CrosshairReach;
            RaycastHit hit;
            if (Physics.Raycast(cam.position, cam.forward, out hit, along, Plugin.SolidAndPileMask, QueryTriggerInteraction.Ignore))
            {
                _swingBit = Piles.BitOf(hit.collider);
            }

            return _swingBit;
        }

        private static Vector3 ClosestPoint(Collider c, Vector3 p)
        {
            return Markers.ClosestOn(c, p);
        }
    }

    // Where the crypt's loose scrap comes out: the game picks a random point in a sphere around the rock each time
    // the rock is hit and drops the loot there. Around a buried pile that point often lies behind crypt blocks, where
    // nothing can be picked up. This moves such drops to the hitting player's feet; a drop whose point can be seen
    // from the player's chest stays as it is.
    internal static class Loot
    {
        /// <summary>
        /// Set by Transpiler while h.Patch runs, and read right after that call returns.
        /// </summary>
        private static bool _patched;
        private static bool _failed;

        internal static bool Patch(Harmony h)
        {
            var method = AccessTools.Method(typeof(MineRock5), "DamageArea");
            var parameters = method?.GetParameters();
            // The inserted Ldarg_0 and Ldarg_2 depend on this shape: argument 0 is the rock, 1 the
            // int and 2 the HitData.
            if (method == null || parameters.Length != 2 || parameters[0].ParameterType != typeof(int) || parameters[1].ParameterType != typeof(HitData))
            {
                Plugin.Log.LogError(Plugin.LogTag + "MineRock5.DamageArea not found or changed in this game version; loot at your feet is off.");
                return false;
            }

            h.Patch(method, transpiler: new HarmonyMethod(typeof(Loot), nameof(Transpiler)));
            return _patched;
        }

        // The drop centre is loaded from a local right before Random.insideUnitSphere is called. The rock and the hit
        // are pushed after it and DropCentre hands back the centre to use.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // This untouched copy is what gets returned when the match count is wrong, so the game
            // method then runs as it was.
            var code = new List<CodeInstruction>(instructions);
            var result = new List<CodeInstruction>(code);
            var insideUnitSphere = AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.insideUnitSphere));
            int where = 0;
            for (int i = 1; i < result.Count; i++)
            {
                // A match is a call to Random.insideUnitSphere whose previous instruction loads a
                // local; that local is taken to be the drop centre.
                if (!result[i].Calls(insideUnitSphere) || !result[i - 1].IsLdloc())
                {
                    continue;
                }

                // Going in before the call, these push the rock and the hit on top of the loaded
                // centre; DropCentre takes all three and leaves one Vector3 in the centre's place.
                result.InsertRange(i, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Loot), nameof(DropCentre)))
                });
                where++;
                // Steps past the three inserted instructions, so the same insideUnitSphere call,
                // now three places further on, is not matched again.
                i += 3;
            }

            // Exactly one match is needed; none or several means the method's shape is unknown.
            _patched = where == 1;
            if (!_patched)
            {
                Plugin.Log.LogError(Plugin.LogTag + "MineRock5.DamageArea has changed in this game version (" + where + " drop spots found, expected 1); loot at your feet is off.");
                return code;
            }

            return result;
        }

        /// <summary>
        /// Public because patched game code calls it. It returns the given centre unchanged except
        /// in one case: a Player above DungeonHeight hits a crypt pile, and a crypt-room collider
        /// lies on the segment from that player's chest to the centre.
        /// </summary>
        public static Vector3 DropCentre(Vector3 centre, MineRock5 rock, HitData hit)
        {
            if (!Plugin.On())
            {
                return centre;
            }

            try
            {
                if (hit == null || !Piles.IsCryptPile(rock))
                {
                    return centre;
                }

                // Any attacking Player counts here, not only the local one.
                Player player = hit.GetAttacker() as Player;
                if (player == null || player.transform.position.y < Plugin.DungeonHeight)
                {
                    return centre;
                }

                Vector3 chest = Plugin.Chest(player);
                Vector3 span = centre - chest;
                float along = span.magnitude;
                // A centre almost at the chest has no usable direction, and dividing by such a
                // length would blow up.
                if (along < 0.01f)
                {
                    return centre;
                }

                // RaycastAll results come in no set order, and the first one that qualifies
                // decides. Any crypt-room collider counts, including another pile's rock; only the
                // rock being hit and the player are skipped.
                foreach (RaycastHit rayHit in Physics.RaycastAll(chest, span / along, along, Plugin.SolidAndPileMask, QueryTriggerInteraction.Ignore))
                {
                    if (rayHit.collider == null)
                    {
                        continue;
                    }

                    // IsChildOf is also true for the transform itself.
                    if (rayHit.collider.transform.IsChildOf(rock.transform) || rayHit.collider.transform.IsChildOf(player.transform))
                    {
                        continue; // the rock itself, or the player
                    }

                    // Only crypt blocks count as being in the way.
                    if (!Plugin.InCryptRoom(rayHit.collider))
                    {
                        continue;
                    }

                    if (Plugin.LogDetails.Value)
                    {
                        Plugin.Log.LogInfo(Plugin.LogTag + "Loot of a buried scrap bit moved to your feet (rock in the way: " + Plugin.ParentName(rayHit.collider) + "/" + rayHit.collider.name + ").");
                    }

                    // The feet point plus 0.5 m takes the place of the centre in the game's own
                    // calculation that follows.
                    return player.transform.position + Vector3.up * 0.5f;
                }

                return centre;
            }
            catch (Exception e)
            {
                // As in Reach, only the first failure is logged, and the drop keeps the game's own
                // centre.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning(Plugin.LogTag + "Loot check failed, drops stay as normal: " + e);
                }

                return centre;
            }
        }
    }
}
