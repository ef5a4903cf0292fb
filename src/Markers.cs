/*
 * Marks scrap bits in a crypt that sit stuck in rock, but only while the local player holds a
 * pickaxe. Tick runs the per-marker animation on each call and, at most once per ScanEvery
 * seconds, calls Scan. Scan gathers nearby pile bits and keeps those that pass five tests in turn:
 * the height band, IsStuck or LowInRock, InViewNow, and being among the nearest MaxMarkers. It
 * then makes or reuses a Marker for each, either a camera-facing star glint or an enlarged copy of
 * the bit's mesh, and destroys the markers that are no longer wanted. Per-bit answers are cached
 * by collider instance ID in Stuck, Touching, LowStuck and Samples, and Forget drops them. Flash
 * gives a shown marker a short burst, and DebugGui draws an on-screen readout of the current
 * state.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElviVik;

internal static class Markers
{
    /// <summary>
    /// Scan's sphere reaches this far past HighlightDistance, so bits slightly out of range are
    /// already tracked. ExplainCrosshair uses the same margin for its "too far away" reason.
    /// </summary>
    private const float ScanBeyondRange = 3f;
    /// <summary>
    /// Seconds between scans; Tick animates markers on every call in between.
    /// </summary>
    private const float ScanEvery = 1f;
    private const int MaxMarkers = 24;
    /// <summary>
    /// Minimum penetration depth, in metres, reported by Physics.ComputePenetration for a jagged
    /// block to count as touching the bit.
    /// </summary>
    private const float Deep = 0.03f;
    /// <summary>
    /// A touching bit counts as stuck when at least this share of its sample points lies inside
    /// crypt rock.
    /// </summary>
    private const float MostlyBuried = 0.5f;
    /// <summary>
    /// Bits whose bounds centre lies outside the band from 1.5 m below to 2.5 m above the player's
    /// feet are ignored.
    /// </summary>
    private const float LowestBelowFeet = 1.5f;
    private const float HighestAboveFeet = 2.5f;
    /// <summary>
    /// The glow copy of a mesh is scaled by this factor about the mesh's own bounds centre, so it
    /// sits slightly outside the bit's surface.
    /// </summary>
    private const float GlowGrow = 1.02f;
    /// <summary>
    /// Used twice: as the pulse period, in seconds at speed 1, of the mesh glow, and as the
    /// strength multiplier of a big glint.
    /// </summary>
    private const float GlowPulse = 1.6f;
    /// <summary>
    /// Base glint length in seconds, divided by HighlightSpeed. For example, speed 2 gives a 0.4 s
    /// glint.
    /// </summary>
    private const float GlintTime = 0.8f;
    private const float GlintSize = 0.24f;
    private const float FlashLength = 0.35f;
    /// <summary>
    /// Render queue set on every marker material. It is Unity's Overlay queue value, so markers
    /// draw after transparent geometry.
    /// </summary>
    private const int AfterWater = 4000;
    /// <summary>
    /// The imagined swing in LowInRock starts 1 m above the player's feet. It is a sphere of radius
    /// SwingWidth and begins at most StandOff metres from the bit's centre.
    /// </summary>
    private const float SwingHeight = 1f;
    private const float SwingWidth = 0.2f;
    private const float StandOff = 1.3f;
    /// <summary>
    /// A bit whose top is lower than this many metres above the floor, with no scrap on it, counts
    /// as low in LowInRock.
    /// </summary>
    private const float LowTop = 0.4f;
    private const float PointReach = 3f;
    /// <summary>
    /// Once a cache holds more than this many entries, it is cleared outright on its next write.
    /// </summary>
    private const int CacheLimit = 8192;

    /// <summary>
    /// Time.time at or after which Tick runs the next scan. Clear sets it to zero so that a scan
    /// comes at once.
    /// </summary>
    private static float _nextScan;
    private static Mesh _quad;
    private static Texture2D _star;
    private static Shader _glowShader;
    /// <summary>
    /// True when the chosen shader adds light. Colour is then carried in RGB scaled by strength;
    /// otherwise it is carried in alpha.
    /// </summary>
    private static bool _additive;
    /// <summary>
    /// Copied from Tick so DebugGui can show whether a pickaxe is held.
    /// </summary>
    private static bool _pickaxeNow;
    private static GUIStyle _dbgStyle;

    /// <summary>
    /// Reused result buffers for the NonAlloc overlap queries. Unity fills no more entries than an
    /// array holds, so Found caps a scan at 1024 colliders.
    /// </summary>
    private static readonly Collider[] Rock = new Collider[64];
    private static readonly Collider[] Found = new Collider[1024];
    private static readonly Collider[] Blocking = new Collider[64];
    /// <summary>
    /// Per collider instance ID: the final stuck verdict from IsStuck. It is filled once and then
    /// reused until cleared.
    /// </summary>
    private static readonly Dictionary<int, bool> Stuck = new Dictionary<int, bool>();
    /// <summary>
    /// A mask value of -1 means it is not resolved yet; Scan fills all three masks on its first
    /// run.
    /// </summary>
    private static int _groundMask = -1;
    /// <summary>
    /// Markers currently owned, keyed by the marked bit's collider instance ID.
    /// </summary>
    private static readonly Dictionary<int, Marker> Shown = new Dictionary<int, Marker>();
    private static int _pileMask = -1;
    private static int _blockMask = -1;
    /// <summary>
    /// Glow copies keyed by the instance ID of the source mesh, so bits that share a mesh also
    /// share one glow copy.
    /// </summary>
    private static readonly Dictionary<int, Mesh> GlowMeshes = new Dictionary<int, Mesh>();
    /// <summary>
    /// IDs of bits already logged as impossible to highlight, so the log line appears once per bit.
    /// </summary>
    private static readonly HashSet<int> Unmarkable = new HashSet<int>();
    /// <summary>
    /// Per bit: whether IsStuck found a jagged block touching it. LowInRock reads this, so IsStuck
    /// must have run first for that bit.
    /// </summary>
    private static readonly Dictionary<int, bool> Touching = new Dictionary<int, bool>();
    /// <summary>
    /// Bits that LowInRock has judged low or out of reach. Only positive answers are stored.
    /// </summary>
    private static readonly HashSet<int> LowStuck = new HashSet<int>();
    /// <summary>
    /// Shared hit buffer. SortedHits returns this same list, so a caller must finish iterating it
    /// before the next SortedHits or LowInRock call refills it.
    /// </summary>
    private static readonly List<RaycastHit> HitList = new List<RaycastHit>();
    /// <summary>
    /// World-space sample points per collider, built once by SamplePoints.
    /// </summary>
    private static readonly Dictionary<int, List<Vector3>> Samples = new Dictionary<int, List<Vector3>>();
    /// <summary>
    /// Tried in order before BlendedShaders; the first supported match decides the shader and
    /// _additive.
    /// </summary>
    private static readonly string[] AdditiveShaders = new string[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)", "Particles/Additive (Soft)" };
    private static readonly string[] BlendedShaders = new string[] { "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Sprites/Default", "UI/Default" };
    /// <summary>
    /// Last crosshair reason logged per bit, so a line is logged only when the reason changes.
    /// </summary>
    private static readonly Dictionary<int, string> Explained = new Dictionary<int, string>();
    private static string _crosshairWhy = string.Empty;

    /// <summary>
    /// One marker per bit. Visual is either a free glint quad placed every frame or a glow object
    /// parented to the bit.
    /// </summary>
    private sealed class Marker
    {
        public Collider Bit;
        public GameObject Visual;
        public Material Mat;
        /// <summary>
        /// Time.time at which the current flash ends; Flash sets it to now plus FlashLength.
        /// </summary>
        public float FlashUntil;
        /// <summary>
        /// Time at which the next ordinary glint starts.
        /// </summary>
        public float NextAt;
        /// <summary>
        /// True for the enlarged, brighter glint that a flash triggers.
        /// </summary>
        public bool Big;
        /// <summary>
        /// World spot the current glint is centred on, picked at random from Points.
        /// </summary>
        public Vector3 At;
        public bool Logged;
        public bool IsGlow;
        /// <summary>
        /// Random offset in the glow pulse, so glows on different bits do not pulse in step.
        /// </summary>
        public float Phase;
        public float LastStrength;
        public float LastSize;
        /// <summary>
        /// Hit points on the bit that the camera could see at the last scan. Glints are placed only
        /// at these points.
        /// </summary>
        public readonly List<Vector3> Points = new List<Vector3>();
        /// <summary>
        /// Starts well in the past so age exceeds the glint length and the marker stays hidden
        /// until its first NextAt.
        /// </summary>
        public float StartAt = -10f;
    }

    // Share of the bit's sample points that lie inside crypt rock.
    private static float BuriedShare(Collider bit)
    {
        Bounds bounds = bit.bounds;
        // The box is the bit's bounds grown by 0.05 m on each side. Pile colliders and colliders
        // outside a crypt room are dropped, and with none left the share is 0.
        int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + Vector3.one * 0.05f, Rock, Quaternion.identity, _blockMask, QueryTriggerInteraction.Ignore);
        List<Collider> rocks = new List<Collider>();
        for (int i = 0; i < count; i++)
        {
            if (Rock[i] != null && !IsPile(Rock[i]) && Plugin.InCryptRoom(Rock[i]))
            {
                rocks.Add(Rock[i]);
            }
        }
        if (rocks.Count == 0)
        {
            return 0f;
        }
        List<Vector3> points = SamplePoints(bit);
        int inside = 0;
        foreach (Vector3 point in points)
        {
            foreach (Collider rock in rocks)
            {
                if (Inside(rock, point))
                {
                    inside++;
                    break;
                }
            }
        }
        // For example, 14 of 25 points inside gives 0.56, which meets MostlyBuried (0.5).
        return points.Count == 0 ? 0f : (float)inside / points.Count;
    }

    /// <summary>
    /// Decides whether point p lies within collider c, using one test for primitive and convex
    /// colliders and another for concave meshes.
    /// </summary>
    private static bool Inside(Collider c, Vector3 p)
    {
        MeshCollider mesh = c as MeshCollider;
        if (mesh == null || mesh.convex)
        {
            // For primitive and convex colliders, ClosestPoint returns p itself when p is inside,
            // so a near-zero distance means inside.
            return (c.ClosestPoint(p) - p).sqrMagnitude < 1e-06f;
        }
        RaycastHit hit;
        // A concave mesh is handled with rays that hit only this collider. The point counts as
        // inside when the mesh has a surface within 5 m both above and below it.
        return c.Raycast(new Ray(p + Vector3.up * 5f, Vector3.down), out hit, 5f) && c.Raycast(new Ray(p + Vector3.down * 5f, Vector3.up), out hit, 5f);
    }

    /// <summary>
    /// Returns a cached copy of the source mesh whose vertex colours are all opaque white, so that
    /// only the material tint sets the glow colour.
    /// </summary>
    private static Mesh GlowMesh(Mesh source)
    {
        int id = source.GetInstanceID();
        Mesh glow;
        if (GlowMeshes.TryGetValue(id, out glow) && glow != null)
        {
            return glow;
        }
        glow = Object.Instantiate(source);
        glow.name = "ElviVik_GlowShape";
        Color32[] colours = new Color32[glow.vertexCount];
        for (int i = 0; i < colours.Length; i++)
        {
            colours[i] = new Color32(255, 255, 255, 255);
        }
        glow.colors32 = colours;
        // Past 512 copies, those that no shown glow draws are destroyed and dropped from the lookup.
        if (GlowMeshes.Count > 512)
        {
            List<Marker> shown = new List<Marker>(Shown.Values);
            foreach (KeyValuePair<int, Mesh> entry in new List<KeyValuePair<int, Mesh>>(GlowMeshes))
            {
                if (!shown.Exists(m => m.IsGlow && m.Visual != null && m.Visual.GetComponent<MeshFilter>().sharedMesh == entry.Value))
                {
                    Object.Destroy(entry.Value);
                    GlowMeshes.Remove(entry.Key);
                }
            }
        }
        // The pruning check runs before the new copy is stored, so the copy just made is never
        // pruned in the same call.
        GlowMeshes[id] = glow;
        return glow;
    }

    /// <summary>
    /// Leaves and clears markers when the feature is off or the player is outside the crypt. It
    /// hides them without a pickaxe. Otherwise it animates each marker and then runs a throttled
    /// scan, so markers made in a scan first animate on the next call.
    /// </summary>
    internal static void Tick()
    {
        if (!Plugin.On() || !Plugin.HighlightStuckScrap.Value)
        {
            if (Shown.Count > 0)
            {
                Clear();
            }
            return;
        }
        Player player = Player.m_localPlayer;
        // Feet below DungeonHeight count as outside the crypt, the same test DebugGui shows.
        if (player == null || player.transform.position.y < Plugin.DungeonHeight)
        {
            if (Shown.Count > 0)
            {
                Clear();
            }
            return;
        }
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        bool pickaxe = weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        _pickaxeNow = pickaxe;
        // Markers are only hidden, not destroyed, so they return as soon as a pickaxe is held
        // again. Scanning also pauses until then.
        if (!pickaxe)
        {
            foreach (Marker marker in Shown.Values)
            {
                Show(marker, false);
            }
            return;
        }
        float range = Plugin.HighlightDistance.Value;
        Vector3 chest = Plugin.Chest(player);
        Color colour = Plugin.HighlightColour.Value;
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        float now = Time.time;
        // Speed is floored at 0.1 because it divides the glint length and the glint interval.
        float speed = Mathf.Max(0.1f, Plugin.HighlightSpeed.Value);
        float glintLength = GlintTime / speed;
        foreach (Marker marker in Shown.Values)
        {
            if (marker.Visual == null || marker.Bit == null || cam == null)
            {
                continue;
            }
            // Full strength up to 2 m short of the range, falling linearly to zero at the range.
            // For example, range 10 and distance 9 gives 0.5.
            float fade = Mathf.Clamp01((range - Vector3.Distance(chest, marker.Bit.bounds.center)) / 2f);
            if (marker.IsGlow)
            {
                GlowFrame(marker, fade, cam, colour, now);
                continue;
            }
            if (fade <= 0f || marker.Points.Count == 0)
            {
                Show(marker, false);
                continue;
            }
            // Starts one big glint when a flash window opens. The StartAt test lets only the first
            // call inside the window restart it, and NextAt is left alone.
            if (now >= marker.FlashUntil - FlashLength && now < marker.FlashUntil && marker.StartAt < marker.FlashUntil - FlashLength)
            {
                marker.StartAt = now;
                marker.Big = true;
                marker.At = marker.Points[Random.Range(0, marker.Points.Count)];
            }
            else if (now >= marker.NextAt)
            {
                marker.StartAt = now;
                marker.Big = false;
                marker.At = marker.Points[Random.Range(0, marker.Points.Count)];
                marker.NextAt = now + Random.Range(1f, 2.2f) / speed;
            }
            float age = now - marker.StartAt;
            if (age >= glintLength)
            {
                Show(marker, false);
                continue;
            }
            if (Plugin.LogDetails.Value && !marker.Logged)
            {
                marker.Logged = true;
                float distance = Vector3.Distance(cam.position, marker.At);
                string fog = RenderSettings.fog
                    ? RenderSettings.fogMode + " density " + RenderSettings.fogDensity.ToString("0.000") + " start " + RenderSettings.fogStartDistance.ToString("0.0") + " end " + RenderSettings.fogEndDistance.ToString("0.0")
                    : "off";
                Plugin.Log.LogInfo(Plugin.LogTag + "Glint on " + marker.Bit.name + ": " + marker.Points.Count + " visible spots, " + distance.ToString("0.0") + " m from the camera; fog " + fog + ", made " + FogBoost(distance).ToString("0.0") + "x brighter for it.");
            }
            // Half a sine wave: rises from 0 to 1 and falls back to 0 over the glint's length.
            float wave = Mathf.Sin(Mathf.PI * age / glintLength);
            Show(marker, true);
            Transform glint = marker.Visual.transform;
            Vector3 toSpot = marker.At - cam.position;
            float spotDistance = toSpot.magnitude;
            // The glint is pulled toward the camera by 15% of the distance, at least 0.3 m and at
            // most half the distance, so nearby rock does not cover it. At 10 m it moves 1.5 m.
            float pullBack = spotDistance > 0.01f ? Mathf.Min(Mathf.Max(0.3f, spotDistance * 0.15f), spotDistance * 0.5f) : 0f;
            // Scaling by the remaining share of the distance keeps the on-screen size it would
            // have at the spot itself. At 10 m that is 8.5 / 10 = 0.85.
            float shrink = spotDistance > 0.01f ? (spotDistance - pullBack) / spotDistance : 1f;
            glint.position = spotDistance > 0.01f ? marker.At - toSpot / spotDistance * pullBack : marker.At;
            // Faces the camera and spins 90 degrees per second at speed 1.
            glint.rotation = cam.rotation * Quaternion.Euler(0f, 0f, age * 90f * speed);
            // Size is GlintSize times shrink, times 2.2 for a big glint, and swells from 35% to
            // 100% of that with the wave.
            glint.localScale = Vector3.one * GlintSize * shrink * (marker.Big ? 2.2f : 1f) * (0.35f + 0.65f * wave);
            // A big glint ignores the distance fade, so a flash shows even near the edge of the
            // range. FogBoost uses the glint's pulled-in position.
            float strength = wave * Plugin.HighlightBrightness.Value * (marker.Big ? GlowPulse : 0.6f) * (marker.Big ? 1f : fade) * FogBoost(Vector3.Distance(cam.position, glint.position));
            marker.LastStrength = strength;
            marker.LastSize = glint.localScale.x;
            if (marker.Mat != null)
            {
                if (_additive)
                {
                    // The additive shader adds colour times strength, so a strength above 1 still
                    // brightens.
                    SetColour(marker.Mat, new Color(colour.r * strength, colour.g * strength, colour.b * strength, 1f));
                }
                else
                {
                    // A blended shader carries strength as alpha, clamped to the range 0 to 1.
                    SetColour(marker.Mat, new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(strength)));
                }
            }
        }
        if (Time.time < _nextScan)
        {
            return;
        }
        _nextScan = Time.time + ScanEvery;
        try
        {
            Scan(player);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning(Plugin.LogTag + "Highlighting stuck scrap failed: " + ex.Message);
            // After a failure the next scan waits 10 s instead of ScanEvery.
            _nextScan = Time.time + 10f;
        }
    }

    /// <summary>
    /// Rebuilds the set of marked bits. It picks candidates, keeps the nearest MaxMarkers, makes
    /// markers for new ones, refreshes every kept marker's visible points and destroys markers
    /// whose bit was dropped.
    /// </summary>
    private static void Scan(Player player)
    {
        if (_pileMask == -1)
        {
            _pileMask = LayerMask.GetMask("Default");
        }
        if (_blockMask == -1)
        {
            _blockMask = LayerMask.GetMask("static_solid", "Default", "Default_small", "terrain");
        }
        if (_groundMask == -1)
        {
            // The ground mask adds "piece" to the block layers. Sight and swing rays use it, so
            // built pieces can also block them.
            _groundMask = LayerMask.GetMask("static_solid", "Default", "Default_small", "terrain", "piece");
        }
        Vector3 chest = Plugin.Chest(player);
        List<KeyValuePair<float, Collider>> candidates = new List<KeyValuePair<float, Collider>>();
        float radius = Plugin.HighlightDistance.Value + ScanBeyondRange;
        // The sphere is centred on the feet, but candidates are ranked by distance from the chest.
        int count = Physics.OverlapSphereNonAlloc(player.transform.position, radius, Found, _pileMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Colliders for which Piles.BitOf gives null are skipped, as are bits that are
            // disabled or inactive.
            Collider bit = Piles.BitOf(Found[i]);
            if (bit == null || !bit.enabled || !bit.gameObject.activeInHierarchy)
            {
                continue;
            }
            float height = bit.bounds.center.y - player.transform.position.y;
            // For example, a bit centred 2 m below the feet gives height -2, which is below -1.5,
            // so it is skipped.
            if (height < -LowestBelowFeet || height > HighestAboveFeet)
            {
                continue;
            }
            // The order matters: IsStuck fills Touching, which LowInRock reads. LowInRock runs
            // only when IsStuck says no.
            if (!IsStuck(bit) && !LowInRock(bit, player))
            {
                continue;
            }
            if (!InViewNow(bit))
            {
                continue;
            }
            // Ranked by squared distance from the chest; sorting needs no square root.
            candidates.Add(new KeyValuePair<float, Collider>((bit.bounds.center - chest).sqrMagnitude, bit));
        }
        candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
        if (candidates.Count > MaxMarkers)
        {
            candidates.RemoveRange(MaxMarkers, candidates.Count - MaxMarkers);
        }
        // Receives the trimmed list, so a bit that passes every test but is not in it is reported
        // as not among the nearest.
        if (Plugin.LogDetails.Value || Plugin.DebugText.Value)
        {
            ExplainCrosshair(player, candidates);
        }
        HashSet<int> keep = new HashSet<int>();
        foreach (KeyValuePair<float, Collider> candidate in candidates)
        {
            Collider bit = candidate.Value;
            int id = bit.GetInstanceID();
            keep.Add(id);
            Marker marker;
            // A marker whose visual was destroyed compares equal to null in Unity and is rebuilt.
            if (!Shown.TryGetValue(id, out marker) || marker.Visual == null)
            {
                marker = Make(bit);
                if (marker == null)
                {
                    // Unmarkable only makes the log appear once per bit.
                    if (Plugin.LogDetails.Value && Unmarkable.Add(id))
                    {
                        Plugin.Log.LogInfo(Plugin.LogTag + "Could not highlight stuck scrap bit " + bit.name + " (no see-through shader, or no shape to glow).");
                    }
                    continue;
                }
                // The first glint is delayed by a random 0.1 to 1.2 s, so new markers do not glint
                // together.
                marker.NextAt = Time.time + Random.Range(0.1f, 1.2f);
                Shown[id] = marker;
            }
            UpdatePoints(marker, player);
        }
        // Removals are collected first because a dictionary cannot be changed while it is being
        // enumerated.
        List<int> gone = new List<int>();
        foreach (KeyValuePair<int, Marker> entry in Shown)
        {
            if (!keep.Contains(entry.Key) || entry.Value.Bit == null || !entry.Value.Bit.enabled || !entry.Value.Bit.gameObject.activeInHierarchy)
            {
                gone.Add(entry.Key);
            }
        }
        foreach (int id in gone)
        {
            Destroy(Shown[id]);
            Shown.Remove(id);
        }
    }

    /// <summary>
    /// Checks whether a jagged block touches the bit and, if so, whether at least half the bit lies
    /// inside crypt rock. Both answers are cached, so a bit is judged only once until the caches
    /// are cleared.
    /// </summary>
    private static bool IsStuck(Collider bit)
    {
        int id = bit.GetInstanceID();
        bool stuck;
        if (Stuck.TryGetValue(id, out stuck))
        {
            return stuck;
        }
        Bounds bounds = bit.bounds;
        // Unlike BuriedShare, this overlap uses the bounds without padding. Only blocks that
        // Blocks.Of classes as Jagged are considered.
        int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Blocking, Quaternion.identity, _blockMask, QueryTriggerInteraction.Ignore);
        bool touching = false;
        for (int i = 0; i < count && !touching; i++)
        {
            Collider block = Blocking[i];
            if (block == null || Blocks.Of(block) != Blocks.Kind.Jagged)
            {
                continue;
            }
            // A block that contains the bit's centre counts as touching without a penetration
            // test.
            if (Inside(block, bounds.center))
            {
                touching = true;
                break;
            }
            Vector3 direction;
            float depth;
            if (Physics.ComputePenetration(bit, bit.transform.position, bit.transform.rotation, block, block.transform.position, block.transform.rotation, out direction, out depth) && depth >= Deep)
            {
                touching = true;
            }
        }
        // BuriedShare runs only for touching bits, which saves its overlap and sample tests for
        // the rest.
        float buried = touching ? BuriedShare(bit) : 0f;
        stuck = touching && buried >= MostlyBuried;
        // Stuck and Touching are cleared together, so LowInRock never reads a Touching entry for a
        // bit that Stuck no longer holds.
        if (Stuck.Count > CacheLimit)
        {
            Stuck.Clear();
            Touching.Clear();
        }
        Touching[id] = touching;
        Stuck[id] = stuck;
        if (stuck && Plugin.LogDetails.Value)
        {
            Player player = Player.m_localPlayer;
            string where = player != null
                ? " (" + (bounds.center.y - player.transform.position.y).ToString("0.0") + " m above your feet, " + Vector3.Distance(Plugin.Chest(player), bounds.center).ToString("0.0") + " m from your chest)"
                : string.Empty;
            Plugin.Log.LogInfo(Plugin.LogTag + "Found stuck scrap bit " + bit.name + where + ", " + Mathf.RoundToInt(buried * 100f) + "% in rock.");
        }
        return stuck;
    }

    // A bit touching rock that sits low on the floor, or that no swing from where the player stands can reach.
    private static bool LowInRock(Collider bit, Player player)
    {
        // A positive answer is final until cleared. A negative answer is not stored, so the bit is
        // tested again on every scan.
        if (LowStuck.Contains(bit.GetInstanceID()))
        {
            return true;
        }
        bool touching;
        // A bit with no Touching entry, or one that touches no jagged block, is never low in rock.
        if (!Touching.TryGetValue(bit.GetInstanceID(), out touching) || !touching)
        {
            return false;
        }
        float top = TopAboveFloor(bit);
        // For example, a top 0.2 m above the floor with nothing on top counts as low at once, with
        // no swing test.
        if (top >= 0f && top < LowTop && !ScrapAbove(bit))
        {
            if (LowStuck.Count > CacheLimit)
            {
                LowStuck.Clear();
            }
            LowStuck.Add(bit.GetInstanceID());
            return true;
        }
        Vector3 centre = bit.bounds.center;
        Vector3 toPlayer = player.transform.position - centre;
        toPlayer.y = 0f;
        float flatDistance = toPlayer.magnitude;
        Vector3 away = flatDistance > 0.01f ? toPlayer / flatDistance : Vector3.forward;
        // The swing starts from the player's side, at most 1.3 m from the bit's centre
        // horizontally. A player 3 m away swings from 1.3 m out; a player 0.8 m away swings from
        // their own spot.
        Vector3 swingFrom = centre + away * Mathf.Min(flatDistance, StandOff);
        swingFrom.y = player.transform.position.y + SwingHeight;
        foreach (Vector3 point in SamplePoints(bit))
        {
            Vector3 toPoint = point - swingFrom;
            float distance = toPoint.magnitude;
            if (distance < 0.01f)
            {
                return false;
            }
            HitList.Clear();
            foreach (RaycastHit hit in Physics.SphereCastAll(swingFrom, SwingWidth, toPoint / distance, distance + 0.3f, _groundMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(player.transform))
                {
                    HitList.Add(hit);
                }
            }
            HitList.Sort((a, b) => a.distance.CompareTo(b.distance));
            // Only the nearest hit is examined. A cast with no hits passes on to the next point.
            foreach (RaycastHit hit in HitList)
            {
                if (hit.collider == bit || IsPile(hit.collider))
                {
                    return false;
                }
                break;
            }
        }
        // Reached only when no sample point gave a reachable first hit, so the bit is recorded as
        // out of reach.
        if (LowStuck.Count > CacheLimit)
        {
            LowStuck.Clear();
        }
        LowStuck.Add(bit.GetInstanceID());
        return true;
    }

    /// <summary>
    /// Casts down from 0.3 m above the bit's top to 3 m below its bottom. The highest non-pile
    /// crypt-room surface is taken as the floor. Returns top minus floor, or -1 when nothing
    /// qualifies. For example, top 10.2 and floor 10.0 gives 0.2.
    /// </summary>
    internal static float TopAboveFloor(Collider bit)
    {
        Bounds bounds = bit.bounds;
        Vector3 from = new Vector3(bounds.center.x, bounds.max.y + 0.3f, bounds.center.z);
        bool found = false;
        float floor = 0f;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, bounds.size.y + 3.3f, _blockMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || IsPile(hit.collider) || !Plugin.InCryptRoom(hit.collider))
            {
                continue;
            }
            if (found && !(hit.point.y > floor))
            {
                continue;
            }
            floor = hit.point.y;
            found = true;
        }
        return found ? bounds.max.y - floor : -1f;
    }

    /// <summary>
    /// Casts 1 m up from just under the bit's top on the pile mask. It returns true on the first
    /// other enabled, active pile collider it hits.
    /// </summary>
    internal static bool ScrapAbove(Collider bit)
    {
        Bounds bounds = bit.bounds;
        Vector3 from = new Vector3(bounds.center.x, bounds.max.y - 0.05f, bounds.center.z);
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 1f, _pileMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider != null && hit.collider != bit && hit.collider.enabled && hit.collider.gameObject.activeInHierarchy && IsPile(hit.collider))
            {
                return true;
            }
        }
        return false;
    }

    private static bool InViewNow(Collider bit)
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
        {
            return false;
        }
        // Points are allowed up to 4 m past the highlight distance, measured from the camera.
        return CanSeeFrom(bit, cam.position, Plugin.HighlightDistance.Value + 4f);
    }

    private static bool IsPile(Collider c)
    {
        // A collider counts as pile when a MineRock5 is on it or on a parent.
        return c != null && c.GetComponentInParent<MineRock5>() != null;
    }

    /// <summary>
    /// True when, for some sample point, the first non-player hit along the line from the eye is
    /// the bit itself within reach. Points farther than reach plus 0.5 m are skipped without a
    /// cast.
    /// </summary>
    private static bool CanSeeFrom(Collider bit, Vector3 eye, float reach = PointReach)
    {
        foreach (Vector3 point in SamplePoints(bit))
        {
            Vector3 toPoint = point - eye;
            float distance = toPoint.magnitude;
            if (distance < 0.01f)
            {
                return true;
            }
            if (distance > reach + 0.5f)
            {
                continue;
            }
            foreach (RaycastHit hit in SortedHits(eye, toPoint / distance, distance + 0.3f))
            {
                Player player = Player.m_localPlayer;
                if (player != null && hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                if (hit.collider == bit && hit.distance <= reach)
                {
                    return true;
                }
                break;
            }
        }
        return false;
    }

    /// <summary>
    /// Casts run 0.3 m past the target so the hit on the bit's surface is included. Null colliders
    /// are dropped before the hits are sorted nearest first.
    /// </summary>
    private static List<RaycastHit> SortedHits(Vector3 from, Vector3 dir, float len)
    {
        HitList.Clear();
        foreach (RaycastHit hit in Physics.RaycastAll(from, dir, len, _groundMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider != null)
            {
                HitList.Add(hit);
            }
        }
        HitList.Sort((a, b) => a.distance.CompareTo(b.distance));
        return HitList;
    }

    /// <summary>
    /// The bounds centre plus about 24 evenly strided vertices of a readable mesh collider, each
    /// pulled 3% toward the centre. For example, 100 vertices gives step 4, so 25 vertices plus the
    /// centre make 26 points. Other colliders get 8 corners at 60% of the extents.
    /// </summary>
    private static List<Vector3> SamplePoints(Collider bit)
    {
        int id = bit.GetInstanceID();
        List<Vector3> points;
        if (Samples.TryGetValue(id, out points))
        {
            return points;
        }
        points = new List<Vector3>();
        Vector3 centre = bit.bounds.center;
        points.Add(centre);
        Mesh mesh = null;
        MeshCollider meshCollider = bit as MeshCollider;
        if (meshCollider != null)
        {
            mesh = meshCollider.sharedMesh;
        }
        if (mesh != null && mesh.isReadable)
        {
            Vector3[] vertices = mesh.vertices;
            int step = Mathf.Max(1, vertices.Length / 24);
            for (int i = 0; i < vertices.Length; i += step)
            {
                Vector3 world = bit.transform.TransformPoint(vertices[i]);
                points.Add(Vector3.Lerp(world, centre, 0.03f));
            }
        }
        else
        {
            Vector3 extents = bit.bounds.extents * 0.6f;
            for (int corner = 0; corner < 8; corner++)
            {
                points.Add(centre + new Vector3((corner & 1) == 0 ? -extents.x : extents.x, (corner & 2) == 0 ? -extents.y : extents.y, (corner & 4) == 0 ? -extents.z : extents.z));
            }
        }
        if (Samples.Count > CacheLimit)
        {
            Samples.Clear();
        }
        Samples[id] = points;
        return points;
    }

    /// <summary>
    /// For a concave mesh, where ClosestPoint cannot be used, this casts from p toward the bounds
    /// centre and returns the first hit on the collider, or the centre when nothing is hit.
    /// </summary>
    internal static Vector3 ClosestOn(Collider c, Vector3 p)
    {
        MeshCollider mesh = c as MeshCollider;
        if (mesh == null || mesh.convex)
        {
            return c.ClosestPoint(p);
        }
        Vector3 centre = c.bounds.center;
        Vector3 toCentre = centre - p;
        float distance = toCentre.magnitude;
        if (distance < 0.001f)
        {
            return centre;
        }
        RaycastHit hit;
        return c.Raycast(new Ray(p, toCentre / distance), out hit, distance + 0.01f) ? hit.point : centre;
    }

    /// <summary>
    /// Tries each additive name and then each blended name, first through Shader.Find and then
    /// among all loaded shaders. The first supported match is cached and sets _additive. When none
    /// is found, nothing is cached, so the search and warning repeat on later calls.
    /// </summary>
    private static Shader GlowShader()
    {
        if (_glowShader != null)
        {
            return _glowShader;
        }
        Shader[] loaded = null;
        foreach (string[] list in new string[][] { AdditiveShaders, BlendedShaders })
        {
            foreach (string name in list)
            {
                Shader shader = Shader.Find(name);
                if (shader == null)
                {
                    if (loaded == null)
                    {
                        // The loaded-shader list is fetched at most once per call, and only if
                        // some name is missing from Shader.Find.
                        loaded = Resources.FindObjectsOfTypeAll<Shader>();
                    }
                    foreach (Shader candidate in loaded)
                    {
                        if (candidate != null && candidate.name == name)
                        {
                            shader = candidate;
                            break;
                        }
                    }
                }
                if (shader == null || !shader.isSupported)
                {
                    continue;
                }
                _glowShader = shader;
                _additive = list == AdditiveShaders;
                Plugin.Log.LogInfo(Plugin.LogTag + "Stuck scrap glow drawn with shader \"" + name + "\" (" + (_additive ? "adds light" : "see-through blend") + ").");
                return _glowShader;
            }
        }
        Plugin.Log.LogWarning(Plugin.LogTag + "No see-through shader found for the stuck scrap glow; no glow is drawn.");
        return null;
    }

    /// <summary>
    /// Particle shaders take _TintColor, while sprite and UI shaders take _Color; whichever the
    /// material has is set.
    /// </summary>
    private static void SetColour(Material mat, Color c)
    {
        if (mat.HasProperty("_TintColor"))
        {
            mat.SetColor("_TintColor", c);
        }
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", c);
        }
    }

    /// <summary>
    /// Draws a text panel with the crypt and pickaxe state, style, shader, marker count and
    /// crosshair reason, one row per marker, and labels projected into the world. It returns at
    /// once without a local player.
    /// </summary>
    internal static void DebugGui()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (_dbgStyle == null)
        {
            _dbgStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true };
            _dbgStyle.normal.textColor = Color.white;
        }
        Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        StringBuilder text = new StringBuilder();
        text.Append("<b>Unreachable Scrap debug</b>  in crypt: ").Append(player.transform.position.y >= Plugin.DungeonHeight)
            .Append("  pickaxe: ").Append(_pickaxeNow)
            .Append("  style: ").Append(Plugin.Style.Value)
            .Append("  shader: ").Append(_glowShader != null ? _glowShader.name : "none").Append(_additive ? " (adds)" : string.Empty)
            .Append("  marked: ").Append(Shown.Count).Append('\n');
        text.Append("crosshair: ").Append(_crosshairWhy).Append('\n');
        int rows = 0;
        foreach (Marker marker in Shown.Values)
        {
            // Only markers with a live bit advance the counter. The first ten get rows, and the
            // counter keeps rising past ten while the box height stays capped at ten rows.
            if (marker.Bit == null || rows++ >= 10)
            {
                continue;
            }
            string name = ShortName(marker.Bit);
            bool on = marker.Visual != null && marker.Visual.activeInHierarchy;
            Renderer renderer = marker.Visual != null ? marker.Visual.GetComponent<Renderer>() : null;
            text.Append(name).Append(": ").Append(marker.Points.Count).Append(" spots, ")
                .Append(cam != null ? Vector3.Distance(cam.transform.position, marker.Bit.bounds.center).ToString("0.0") : "?").Append(" m, ")
                .Append(on
                    ? "<color=lime>GLINT ON</color> k=" + marker.LastStrength.ToString("0.00") + " size=" + marker.LastSize.ToString("0.00")
                    : "off, next in " + Mathf.Max(0f, marker.NextAt - Time.time).ToString("0.0") + " s")
                .Append(renderer != null
                    ? "  renderer " + (renderer.enabled ? "on" : "OFF") + " q" + (marker.Mat != null ? marker.Mat.renderQueue.ToString() : "?") + " layer " + LayerMask.LayerToName(marker.Visual.layer)
                    : "  no renderer")
                .Append('\n');
        }
        // The panel starts at least 220 px from the top, or 22% of the screen height if that is
        // lower down.
        float top = Mathf.Max(220f, Screen.height * 0.22f);
        GUI.Box(new Rect(8f, top, 900f, 22 + 18 * (2 + Mathf.Min(rows, 10))), string.Empty);
        GUI.Label(new Rect(14f, top + 2f, 890f, 400f), text.ToString(), _dbgStyle);
        if (cam == null)
        {
            return;
        }
        // Marks a yellow cross at each visible spot, the bit's name at its bounds centre, and a
        // red star where a glint or glow is currently shown.
        foreach (Marker marker in Shown.Values)
        {
            if (marker.Bit == null)
            {
                continue;
            }
            foreach (Vector3 point in marker.Points)
            {
                DbgMark(cam, point, "<color=yellow>+</color>");
            }
            DbgMark(cam, marker.Bit.bounds.center, "<color=cyan>" + ShortName(marker.Bit) + "</color>");
            if (marker.Visual != null && marker.Visual.activeInHierarchy)
            {
                DbgMark(cam, marker.Visual.transform.position, "<color=red><b>*</b></color>");
            }
        }
    }

    private static string ShortName(Collider bit)
    {
        string name = bit.name;
        int dot = name.LastIndexOf('.');
        // Keeps the text after the last dot, or the whole name if it has none.
        return dot >= 0 ? name.Substring(dot + 1) : name;
    }

    private static void DbgMark(Camera cam, Vector3 world, string text)
    {
        // A point at z at or below zero is behind the camera and is not drawn. Screen y counts
        // from the bottom, while GUI y counts from the top, so the label's y is flipped.
        Vector3 screen = cam.WorldToScreenPoint(world);
        if (screen.z <= 0f)
        {
            return;
        }
        GUI.Label(new Rect(screen.x - 6f, Screen.height - screen.y - 10f, 120f, 22f), text, _dbgStyle);
    }

    /// <summary>
    /// Casts 12 m from the camera and reports, for the bit hit, the first of Scan's filters that
    /// rejects it. The filters are checked in the same order as in Scan, so the reason matches what
    /// the scan did.
    /// </summary>
    private static void ExplainCrosshair(Player player, List<KeyValuePair<float, Collider>> marked)
    {
        _crosshairWhy = "not on scrap";
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
        {
            return;
        }
        RaycastHit hit;
        // Hits on colliders that Piles.BitOf does not map to a bit leave the reason as "not on
        // scrap".
        if (!Physics.Raycast(cam.position, cam.forward, out hit, 12f, Plugin.SolidAndPileMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        Collider bit = Piles.BitOf(hit.collider);
        if (bit == null)
        {
            return;
        }
        string why;
        bool isMarked = false;
        foreach (KeyValuePair<float, Collider> entry in marked)
        {
            if (entry.Value == bit)
            {
                isMarked = true;
                break;
            }
        }
        float height = bit.bounds.center.y - player.transform.position.y;
        if (isMarked)
        {
            Marker marker;
            why = Shown.TryGetValue(bit.GetInstanceID(), out marker) ? "glows (" + marker.Points.Count + " visible spots)" : "glows (new)";
        }
        else if (Vector3.Distance(Plugin.Chest(player), bit.bounds.center) > Plugin.HighlightDistance.Value + ScanBeyondRange)
        {
            why = "too far away";
        }
        else if (height < -LowestBelowFeet || height > HighestAboveFeet)
        {
            why = "not at your level (" + height.ToString("0.0") + " m from your feet)";
        }
        else if (!IsStuck(bit) && !LowInRock(bit, player))
        {
            why = "not stuck (" + Mathf.RoundToInt(BuriedShare(bit) * 100f) + "% in rock, and a swing can get to it; top " + TopAboveFloor(bit).ToString("0.00") + " m above the floor, scrap on it: " + (ScrapAbove(bit) ? "yes" : "no") + "; blocks it touches: " + TouchingBlocks(bit) + ")";
        }
        else if (!InViewNow(bit))
        {
            why = "stuck, but no line from your camera reaches it before rock";
        }
        else
        {
            why = "not among the nearest " + MaxMarkers;
        }
        _crosshairWhy = ShortName(bit) + ": " + why;
        if (!Plugin.LogDetails.Value)
        {
            return;
        }
        string previous;
        int id = bit.GetInstanceID();
        if (Explained.TryGetValue(id, out previous) && previous == why)
        {
            return;
        }
        Explained[id] = why;
        Plugin.Log.LogInfo(Plugin.LogTag + "Crosshair on scrap bit " + bit.name + ": " + why + ".");
    }

    /// <summary>
    /// Lists the distinct non-pile blocks overlapping the bit's slightly padded bounds, as
    /// "parent/name", with jagged ones tagged, or "none".
    /// </summary>
    private static string TouchingBlocks(Collider bit)
    {
        Bounds bounds = bit.bounds;
        int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + Vector3.one * 0.05f, Blocking, Quaternion.identity, _blockMask, QueryTriggerInteraction.Ignore);
        List<string> names = new List<string>();
        for (int i = 0; i < count; i++)
        {
            Collider block = Blocking[i];
            if (block == null || IsPile(block))
            {
                continue;
            }
            string name = Plugin.ParentName(block) + "/" + block.name + (Blocks.Of(block) == Blocks.Kind.Jagged ? " (jagged)" : string.Empty);
            if (!names.Contains(name))
            {
                names.Add(name);
            }
        }
        return names.Count == 0 ? "none" : string.Join(", ", names);
    }

    /// <summary>
    /// The mesh glow stays lit while in range and pulses between 0.18 and 0.40 times fade. A flash
    /// adds up to 1.2, falling linearly to zero over FlashLength. Everything is then scaled by
    /// brightness and by FogBoost at the bit's centre.
    /// </summary>
    private static void GlowFrame(Marker m, float fade, Transform cam, Color colour, float now)
    {
        if (fade <= 0f)
        {
            Show(m, false);
            return;
        }
        // One pulse cycle lasts GlowPulse divided by speed seconds, so 1.6 s at speed 1. Phase
        // shifts each glow within its cycle.
        float pulse = 0.5f + 0.5f * Mathf.Sin((now * Mathf.Max(0.1f, Plugin.HighlightSpeed.Value) / GlowPulse + m.Phase) * 2f * Mathf.PI);
        float strength = (0.18f + 0.22f * pulse) * fade;
        if (now < m.FlashUntil)
        {
            strength += 1.2f * (m.FlashUntil - now) / FlashLength;
        }
        strength *= Plugin.HighlightBrightness.Value * FogBoost(Vector3.Distance(cam.position, m.Bit.bounds.center));
        Show(m, true);
        if (m.Mat == null)
        {
            return;
        }
        if (_additive)
        {
            SetColour(m.Mat, new Color(colour.r * strength, colour.g * strength, colour.b * strength, 1f));
        }
        else
        {
            SetColour(m.Mat, new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(strength)));
        }
    }

    /// <summary>
    /// Builds a hidden glow child of the bit from its mesh collider's mesh. It returns null for any
    /// other collider, and Make passes that null on.
    /// </summary>
    private static Marker MakeGlow(Collider bit, Shader shader)
    {
        MeshCollider meshCollider = bit as MeshCollider;
        if (meshCollider == null || meshCollider.sharedMesh == null)
        {
            return null;
        }
        Material mat = new Material(shader);
        mat.name = "ElviVik_Glow";
        mat.renderQueue = AfterWater;
        SetColour(mat, Color.clear);
        GameObject glow = new GameObject("ElviVik_StuckScrapGlow");
        glow.transform.SetParent(bit.transform, false);
        Vector3 centre = meshCollider.sharedMesh.bounds.center;
        // Scaling by 1.02 about the origin moves the mesh centre c to 1.02c. Offsetting by c times
        // -0.02 brings it back to c, so the copy grows evenly around its own centre.
        glow.transform.localPosition = centre * (1f - GlowGrow);
        glow.transform.localRotation = Quaternion.identity;
        glow.transform.localScale = Vector3.one * GlowGrow;
        glow.AddComponent<MeshFilter>().sharedMesh = GlowMesh(meshCollider.sharedMesh);
        MeshRenderer renderer = glow.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        glow.SetActive(false);
        return new Marker { Bit = bit, Visual = glow, Mat = mat, IsGlow = true, Phase = Random.value };
    }

    /// <summary>
    /// SetActive is called only when the state changes.
    /// </summary>
    private static void Show(Marker m, bool on)
    {
        if (m.Visual != null && m.Visual.activeSelf != on)
        {
            m.Visual.SetActive(on);
        }
    }

    /// <summary>
    /// Returns null when no shader is found. With the Glow style it returns MakeGlow's result;
    /// otherwise it builds a hidden, unparented star quad that Tick places each frame.
    /// </summary>
    private static Marker Make(Collider bit)
    {
        Shader shader = GlowShader();
        if (shader == null)
        {
            return null;
        }
        if (Plugin.Style.Value == Plugin.HighlightStyle.Glow)
        {
            return MakeGlow(bit, shader);
        }
        Material mat = new Material(shader);
        mat.name = "ElviVik_Glint";
        mat.mainTexture = Star();
        mat.renderQueue = AfterWater;
        SetColour(mat, Color.clear);
        GameObject glint = new GameObject("ElviVik_StuckScrapGlint");
        glint.AddComponent<MeshFilter>().sharedMesh = Quad();
        MeshRenderer renderer = glint.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        glint.SetActive(false);
        return new Marker { Bit = bit, Visual = glint, Mat = mat };
    }

    // Spots on the bit the camera can see directly.
    private static void UpdatePoints(Marker m, Player player)
    {
        // Points are cleared first, so a missing camera leaves the marker with no spots. Tick then
        // keeps a glint hidden.
        m.Points.Clear();
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
        {
            return;
        }
        Vector3 eye = cam.position;
        foreach (Vector3 point in SamplePoints(m.Bit))
        {
            Vector3 toPoint = point - eye;
            float distance = toPoint.magnitude;
            if (distance < 0.01f)
            {
                continue;
            }
            // Only the first non-player hit counts, and its point is kept when it lies on this
            // bit. Unlike CanSeeFrom, no reach limit applies here.
            foreach (RaycastHit hit in SortedHits(eye, toPoint / distance, distance + 0.3f))
            {
                if (hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                if (hit.collider == m.Bit)
                {
                    m.Points.Add(hit.point);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns the factor that makes up for how much the fog hides at this distance: 1 with fog
    /// off, otherwise 1 divided by the visible share, capped at 8.
    /// </summary>
    private static float FogBoost(float distance)
    {
        if (!RenderSettings.fog)
        {
            return 1f;
        }
        float visible;
        switch (RenderSettings.fogMode)
        {
            case FogMode.Linear:
                float span = Mathf.Max(0.01f, RenderSettings.fogEndDistance - RenderSettings.fogStartDistance);
                // For example, fog from 0 to 100 m at 75 m leaves 0.25 visible, giving a 4x boost.
                visible = Mathf.Clamp01((RenderSettings.fogEndDistance - distance) / span);
                break;
            case FogMode.Exponential:
                // For example, density 0.01 at 100 m leaves e^-1, about 0.37 visible, giving about
                // a 2.7x boost.
                visible = Mathf.Exp(-RenderSettings.fogDensity * distance);
                break;
            default:
                // The remaining mode, exponential squared, squares density times distance before
                // the exponent.
                float thickness = RenderSettings.fogDensity * distance;
                visible = Mathf.Exp(-thickness * thickness);
                break;
        }
        return Mathf.Min(8f, 1f / Mathf.Max(0.125f, visible));
    }

    private static Mesh Quad()
    {
        if (_quad != null)
        {
            return _quad;
        }
        _quad = new Mesh();
        _quad.name = "ElviVik_GlintQuad";
        _quad.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
        _quad.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        _quad.colors32 = new Color32[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
        // Each triangle is listed in both windings, so the quad shows from either side.
        _quad.triangles = new int[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
        _quad.RecalculateBounds();
        return _quad;
    }

    /// <summary>
    /// Builds a 64 by 64 white texture whose alpha forms a four-pointed star: a Gaussian core plus
    /// thin horizontal and vertical rays, dimmed toward the edge.
    /// </summary>
    private static Texture2D Star()
    {
        if (_star != null)
        {
            return _star;
        }
        _star = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        _star.name = "ElviVik_Star";
        _star.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[64 * 64];
        for (int row = 0; row < 64; row++)
        {
            for (int col = 0; col < 64; col++)
            {
                float x = (col + 0.5f) / 64f * 2f - 1f;
                float y = (row + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(x * x + y * y);
                float core = Mathf.Exp(-r * r * 30f);
                float rays = Mathf.Exp(-Mathf.Abs(y) * 45f) * Mathf.Clamp01(1f - Mathf.Abs(x)) + Mathf.Exp(-Mathf.Abs(x) * 45f) * Mathf.Clamp01(1f - Mathf.Abs(y));
                float alpha = Mathf.Clamp01(core + rays * 0.8f) * Mathf.Clamp01(1f - r * 0.9f);
                pixels[row * 64 + col] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }
        _star.SetPixels32(pixels);
        // The pixels are uploaded without mipmaps, and the texture is made no longer readable.
        _star.Apply(false, true);
        return _star;
    }

    internal static void Flash(Collider bit)
    {
        Marker marker;
        // Only bits that already have a marker can flash; any other bit is ignored.
        if (bit != null && Shown.TryGetValue(bit.GetInstanceID(), out marker))
        {
            marker.FlashUntil = Time.time + FlashLength;
        }
    }

    internal static void Recolour()
    {
    }

    /// <summary>
    /// Destroys the marker's object and material. Glow meshes, the quad and the star texture are
    /// shared, so they are left alone.
    /// </summary>
    private static void Destroy(Marker m)
    {
        if (m == null)
        {
            return;
        }
        if (m.Visual != null)
        {
            Object.Destroy(m.Visual);
        }
        if (m.Mat != null)
        {
            Object.Destroy(m.Mat);
        }
    }

    internal static void Clear()
    {
        foreach (Marker marker in Shown.Values)
        {
            Destroy(marker);
        }
        Shown.Clear();
        _nextScan = 0f;
    }

    /// <summary>
    /// Drops every per-bit cache and then all markers. GlowMeshes, Unmarkable and Explained are
    /// kept.
    /// </summary>
    internal static void Forget()
    {
        Stuck.Clear();
        Touching.Clear();
        LowStuck.Clear();
        Samples.Clear();
        Clear();
    }
}
