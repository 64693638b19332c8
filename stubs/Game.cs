// Stand-in for the game's own types (global namespace): the game state, the player, item data, input state, tips and rotations.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
    public static bool sandboxToolsEnabled;

    public static GameHistoryData history => data?.history;

    /// <summary>
    /// Starts a game with the player on a loaded planet; the planet before it leaves the scene.
    /// </summary>
    public static void StartGame(GameData gameData, Player player, PlanetData planet)
    {
        if (localPlanet != null && localPlanet != planet)
        {
            localPlanet.physics?.Free();
        }
        data = gameData;
        mainPlayer = player;
        localPlanet = planet;
        sandboxToolsEnabled = false;
    }
}

public class GameData
{
    public GameHistoryData history = new GameHistoryData();
}

public class GameHistoryData
{
    private readonly HashSet<int> _unlockedItems = new HashSet<int>();
    private readonly HashSet<int> _featureKeys = new HashSet<int>();

    public bool ItemUnlocked(int itemId) => _unlockedItems.Contains(itemId);

    public void UnlockItem(int itemId) => _unlockedItems.Add(itemId);

    public bool HasFeatureKey(int key) => _featureKeys.Contains(key);

    public void SetFeatureKey(int key) => _featureKeys.Add(key);

    /// <summary>
    /// Statistics only; nothing here reads them.
    /// </summary>
    public void MarkItemBuilt(int itemId, int count)
    {
    }
}

public class Player
{
    public StorageComponent package = new StorageComponent();
    public int inhandItemId;
    public int inhandItemCount;
    public long sandCount;

    public void UseHandItems(int count, out int inc)
    {
        inc = 0;
        inhandItemCount = Math.Max(0, inhandItemCount - count);
        if (inhandItemCount == 0)
        {
            inhandItemId = 0;
        }
    }

    public void SetSandCount(long count)
    {
        sandCount = count;
    }
}

public class StorageComponent
{
    private readonly Dictionary<int, int> _counts = new Dictionary<int, int>();

    public int GetItemCount(int itemId)
    {
        int count;
        return _counts.TryGetValue(itemId, out count) ? count : 0;
    }

    public void AddItem(int itemId, int count)
    {
        _counts[itemId] = GetItemCount(itemId) + count;
    }

    /// <summary>
    /// Takes up to count items; count is left with what was taken, and itemId with 0 when none was.
    /// </summary>
    public void TakeTailItems(ref int itemId, ref int count, ref int inc, bool useBan = false)
    {
        int taken = Math.Min(count, GetItemCount(itemId));
        _counts[itemId] = GetItemCount(itemId) - taken;
        count = taken;
        inc = 0;
        if (taken == 0)
        {
            itemId = 0;
        }
    }
}

public static class VFInput
{
    public static bool onGUI;
    public static bool inputing;
}

public static class UIRealtimeTip
{
    /// <summary>
    /// The popup in the corner of the screen, here a console line.
    /// </summary>
    public static void Popup(string words, bool sound, int delay)
    {
        Console.WriteLine("[Tip] " + words);
    }
}

public class BuildPreviewModel : MonoBehaviour
{
}

public static class Maths
{
    /// <summary>
    /// Stands an object upright at pos, its up along the sphere's normal, turned by angle degrees
    /// about that normal.
    /// </summary>
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        return Quaternion.FromToRotation(Vector3.up, pos) * Quaternion.AngleAxis(angle, Vector3.up);
    }
}

public enum EObjectType
{
    Entity,
    Vegetable,
    Vein
}

public struct ColliderData
{
    public Vector3 pos;
    public Quaternion q;
    public Vector3 ext;
    public EObjectType objType;
    public bool isForBuild;
}

public class PrefabDesc
{
    public bool isPowerNode;
    public bool isPowerGen;
    public bool isPowerConsumer;
    public float powerConnectDistance;
    public float powerCoverRadius;
    public ColliderData buildCollider;
    public int modelIndex;
}

public class ItemProto
{
    public int ModelIndex;
    public PrefabDesc prefabDesc;
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
}

/// <summary>
/// The game's data for the items that worlds here use.
/// </summary>
public class ItemProtoSet
{
    private readonly Dictionary<int, ItemProto> _items = new Dictionary<int, ItemProto>
    {
        // Foundation.
        { 1131, new ItemProto { ModelIndex = 0 } },
        // Tesla tower.
        { 2201, Building(44, new Vector3(0.5f, 2.5f, 0.5f), node: true, connect: 20f, cover: 10f) },
        // Wireless power tower: links farther, covers less.
        { 2202, Building(45, new Vector3(0.8f, 4f, 0.8f), node: true, connect: 32f, cover: 5f) },
        // Wind turbine: a generator that is a power node too.
        { 2203, Building(53, new Vector3(1f, 4f, 1f), node: true, connect: 12f, cover: 6f, generator: true) },
        // Assembling machine.
        { 2303, Building(65, new Vector3(1.5f, 2f, 1.5f), consumer: true) },
    };

    public ItemProto Select(int id)
    {
        ItemProto item;
        return _items.TryGetValue(id, out item) ? item : null;
    }

    private static ItemProto Building(int model, Vector3 extent, bool node = false, float connect = 0f,
        float cover = 0f, bool generator = false, bool consumer = false)
    {
        return new ItemProto
        {
            ModelIndex = model,
            prefabDesc = new PrefabDesc
            {
                isPowerNode = node,
                isPowerGen = generator,
                isPowerConsumer = consumer,
                powerConnectDistance = connect,
                powerCoverRadius = cover,
                // The box stands on the ground: its centre is half its height up.
                buildCollider = new ColliderData { pos = new Vector3(0f, extent.y, 0f), q = Quaternion.identity, ext = extent },
                modelIndex = model
            }
        };
    }
}
