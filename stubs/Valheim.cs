// Stand-in for Valheim's own classes: the members that src/ calls, a melee swing, a scrap rock that drops its loot,
// and Prefabs, which lays the few pieces of a crypt that src/ names.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public Skills.SkillType m_skillType;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Axes,
        Pickaxes
    }
}

public class Room : MonoBehaviour
{
    public Theme m_theme;

    public enum Theme
    {
        None,
        Crypt,
        SunkenCrypt,
        Cave
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class ZNetScene
{
    public static ZNetScene instance = new ZNetScene();
    internal readonly Dictionary<int, GameObject> m_prefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    internal int m_prefab;

    public int GetPrefab() => m_prefab;
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public Vector3 m_point;
    public Collider m_hitCollider;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public bool m_pickaxeSpecial;

    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 point;
    }

    // Gathers the colliders near the point in front of the character, hands each to AddHitPoint, then damages each
    // hit object. Returns the hits, for whoever swung.
    public List<HitPoint> DoMeleeAttack()
    {
        Transform who = m_character.transform;
        Vector3 front = who.position + Vector3.up + who.forward * 1.5f;
        Collider[] near = new Collider[64];
        int count = Physics.OverlapSphereNonAlloc(front, 0.5f, near, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore);
        List<HitPoint> hits = new List<HitPoint>();
        for (int i = 0; i < count; i++)
        {
            if (!near[i].transform.IsChildOf(who))
            {
                Component hitObject = near[i].GetComponentInParent<IDestructible>() as Component;
                Vector3 point = near[i].ClosestPoint(front);
                AddHitPoint(hits, hitObject != null ? hitObject.gameObject : near[i].gameObject, near[i], point, Vector3.Distance(who.position, point), m_pickaxeSpecial);
            }
        }

        foreach (HitPoint hit in hits)
        {
            hit.go.GetComponent<IDestructible>()?.Damage(new HitData { m_point = hit.point, m_hitCollider = hit.collider, m_attacker = m_character });
        }

        return hits;
    }

    // One hit point an object, or one a collider when multiCollider is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        if (!list.Exists(h => multiCollider ? h.collider == collider : h.go == go))
        {
            list.Add(new HitPoint { go = go, collider = collider, point = point });
        }
    }
}

// A rock whose hit areas are its child colliders; each hit area drops its loot and is gone.
public class MineRock5 : MonoBehaviour, IDestructible
{
    public List<string> m_dropItems = new List<string> { "IronScrap", "IronScrap", "IronScrap" };
    public float m_dropRadius = 0.5f;
    public readonly List<Collider> m_hitAreas = new List<Collider>();

    public void Damage(HitData hit)
    {
        int area = m_hitAreas.IndexOf(hit.m_hitCollider);
        if (area >= 0 && m_hitAreas[area].gameObject.activeSelf)
        {
            DamageArea(area, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageArea(int hitAreaIndex, HitData hit)
    {
        Collider area = m_hitAreas[hitAreaIndex];
        Vector3 centre = area.bounds.center;
        foreach (string item in m_dropItems)
        {
            Vector3 at = centre + UnityEngine.Random.insideUnitSphere * m_dropRadius;
            new GameObject(item).AddComponent<ItemDrop>().transform.position = at;
        }

        area.gameObject.SetActive(false);
    }
}

// Lays the pieces of a crypt that the game would make from its prefabs.
public static class Prefabs
{
    public const string PileName = "mudpile2_frac";

    public static Room Room(Room.Theme theme)
    {
        Room room = new GameObject(theme + " room").AddComponent<Room>();
        room.m_theme = theme;
        return room;
    }

    // A Kit block such as "SunkenKit_int_wall_1x2" inside a room, holding its collider such as "stone_low".
    public static Collider Block(Room room, string prefab, string part, Vector3 centre, Vector3 size)
    {
        GameObject block = new GameObject(prefab + "(Clone)");
        block.transform.SetParent(room.transform, false);
        return Box(block.transform, part, centre, size, "static_solid");
    }

    // The crypt's scrap pile, spawned from its registered prefab, holding one bit of the given size at each point.
    public static MineRock5 ScrapPile(float bitSize, params Vector3[] bits)
    {
        int hash = PileName.GetHashCode();
        if (ZNetScene.instance.GetPrefab(hash) == null)
        {
            GameObject prefab = new GameObject(PileName);
            prefab.SetActive(false);
            ZNetScene.instance.m_prefabs[hash] = prefab;
        }

        GameObject pile = new GameObject(PileName + "(Clone)");
        pile.AddComponent<ZNetView>().m_zdo = new ZDO { m_prefab = hash };
        MineRock5 rock = pile.AddComponent<MineRock5>();
        for (int i = 0; i < bits.Length; i++)
        {
            rock.m_hitAreas.Add(Box(pile.transform, "bit." + i, bits[i], Vector3.one * bitSize, "Default"));
        }

        return rock;
    }

    // A player with feet at a point, facing another, holding an item of a skill; the local player.
    public static Player Player(Vector3 feet, Vector3 facing, Skills.SkillType skill)
    {
        GameObject body = new GameObject("Player(Clone)");
        body.layer = Layer("character");
        Player player = body.AddComponent<Player>();
        player.transform.position = feet;
        player.transform.rotation = Facing(new Vector3(facing.x - feet.x, 0f, facing.z - feet.z));
        player.m_rightItem = new ItemDrop.ItemData();
        player.m_rightItem.m_shared.m_skillType = skill;
        global::Player.m_localPlayer = player;
        return player;
    }

    // The game camera at a point, looking at another.
    public static GameCamera Camera(Vector3 at, Vector3 lookAt)
    {
        GameObject eye = new GameObject("Main Camera");
        eye.AddComponent<UnityEngine.Camera>();
        GameCamera.instance = eye.AddComponent<GameCamera>();
        eye.transform.position = at;
        eye.transform.rotation = Facing(lookAt - at);
        return GameCamera.instance;
    }

    public static Quaternion Facing(Vector3 direction)
    {
        float flat = (float)Math.Sqrt(direction.x * direction.x + direction.z * direction.z);
        return Quaternion.Euler((float)(-Math.Atan2(direction.y, flat) * 180 / Math.PI), (float)(Math.Atan2(direction.x, direction.z) * 180 / Math.PI), 0f);
    }

    private static int Layer(string name) => (int)Math.Log2(LayerMask.GetMask(name));

    // A box-shaped mesh collider centred on a world point, as a child of the given object.
    private static Collider Box(Transform parent, string name, Vector3 centre, Vector3 size, string layer)
    {
        GameObject part = new GameObject(name);
        part.layer = Layer(layer);
        part.transform.SetParent(parent, false);
        part.transform.position = centre;
        MeshCollider collider = part.AddComponent<MeshCollider>();
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * 0.5f;
        }

        collider.sharedMesh = new Mesh { name = name, vertices = corners };
        return collider;
    }
}
