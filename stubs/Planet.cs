// Stand-in for the game's planet types (global namespace): factory pools, power networks, terrain, build grid, reform cells and physics.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EPlanetType
{
    None,
    Vocano,
    Ocean,
    Desert,
    Ice,
    Gas
}

public class PlanetData
{
    public float realRadius;
    public EPlanetType type;
    public int waterItemId;
    public float waterHeight;
    public bool factoryLoaded;
    public PlanetFactory factory;
    public PlanetAuxData aux;
    public PlanetRawData data;
    public PlanetPhysics physics;
    public PlanetAudio audio;

    /// <summary>
    /// A loaded planet with dry land everywhere, 0.5 m above its radius and its water level.
    /// </summary>
    public PlanetData(float radius, EPlanetType type)
    {
        realRadius = radius;
        this.type = type;
        data = new PlanetRawData(radius + 0.5f);
        aux = new PlanetAuxData(this);
        physics = new PlanetPhysics();
        audio = new PlanetAudio();
        factory = new PlanetFactory(this);
        factoryLoaded = true;
    }
}

public class PlanetRawData
{
    private readonly List<Ground> _grounds = new List<Ground>();

    /// <summary>
    /// The height of dry land, and of ground that foundation has lifted.
    /// </summary>
    public readonly float surfaceHeight;

    public PlanetRawData(float surfaceHeight)
    {
        this.surfaceHeight = surfaceHeight;
    }

    /// <summary>
    /// The ground's distance from the centre at pos: the last ground set there, else dry land.
    /// </summary>
    public float QueryHeight(Vector3 pos)
    {
        Vector3 point = pos.normalized * surfaceHeight;
        for (int i = _grounds.Count - 1; i >= 0; i--)
        {
            if ((point - _grounds[i].Center).magnitude <= _grounds[i].Radius)
            {
                return _grounds[i].Height;
            }
        }
        return surfaceHeight;
    }

    /// <summary>
    /// Sets the ground within radius metres of pos: low ground for a lake or lava, or land lifted.
    /// </summary>
    public void SetGround(Vector3 pos, float radius, float height)
    {
        _grounds.Add(new Ground { Center = pos.normalized * surfaceHeight, Radius = radius, Height = height });
    }

    private struct Ground
    {
        public Vector3 Center;
        public float Radius;
        public float Height;
    }
}

public class PlanetAuxData
{
    private readonly PlanetData _planet;

    public PlanetAuxData(PlanetData planet)
    {
        _planet = planet;
    }

    /// <summary>
    /// The build grid's point for pos: here the point on the sphere.
    /// </summary>
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        return pos.normalized * _planet.realRadius;
    }

    /// <summary>
    /// The size×size reform cells around pos: their centres and indices, and the patch's centre.
    /// </summary>
    public int ReformSnap(Vector3 pos, int mode, int size, int type, int color, Vector3[] points, int[] indices,
        PlatformSystem platform, ref Vector3 center)
    {
        int row;
        int col;
        platform.CellOf(pos, out row, out col);
        center = platform.CellCenter(row, col);
        int count = 0;
        for (int r = row - (size - 1) / 2; r <= row + size / 2; r++)
        {
            for (int c = col - (size - 1) / 2; c <= col + size / 2; c++)
            {
                if (r < 0 || r >= platform.Rows)
                {
                    continue;
                }
                int wrapped = (c + platform.Columns) % platform.Columns;
                points[count] = platform.CellCenter(r, wrapped);
                indices[count] = r * platform.Columns + wrapped;
                count++;
            }
        }
        return count;
    }
}

/// <summary>
/// Reform cells of 1 m in latitude and longitude, each with its type (1 is foundation) and color.
/// </summary>
public class PlatformSystem
{
    private readonly float _radius;
    private readonly float _step;

    public byte[] reformData;
    public ComputeBuffer reformDataBuffer;

    public PlatformSystem(PlanetData planet)
    {
        _radius = planet.realRadius;
        _step = 1f / planet.realRadius;
        Rows = (int)Math.Ceiling(Math.PI / _step);
        Columns = (int)Math.Ceiling(2 * Math.PI / _step);
    }

    internal int Rows { get; }
    internal int Columns { get; }

    public void EnsureReformData()
    {
        if (reformData == null)
        {
            reformData = new byte[Rows * Columns];
        }
    }

    public int GetReformIndexForPosition(Vector3 pos)
    {
        int row;
        int col;
        CellOf(pos, out row, out col);
        return row * Columns + col;
    }

    public bool IsTerrainReformed(int type) => type > 0;

    public int GetReformType(int index)
    {
        EnsureReformData();
        return reformData[index] & 7;
    }

    public void SetReformType(int index, int type)
    {
        EnsureReformData();
        reformData[index] = (byte)((reformData[index] & ~7) | type);
    }

    public int GetReformColor(int index)
    {
        EnsureReformData();
        return reformData[index] >> 3;
    }

    public void SetReformColor(int index, int color)
    {
        EnsureReformData();
        reformData[index] = (byte)((reformData[index] & 7) | color << 3);
    }

    internal void CellOf(Vector3 pos, out int row, out int col)
    {
        Vector3 n = pos.normalized;
        double latitude = Math.Asin(Mathf.Clamp(n.y, -1f, 1f));
        double longitude = Math.Atan2(n.x, n.z);
        row = Math.Min(Rows - 1, (int)((latitude + Math.PI / 2) / _step));
        col = Math.Min(Columns - 1, (int)((longitude + Math.PI) / _step));
    }

    internal Vector3 CellCenter(int row, int col)
    {
        double latitude = (row + 0.5) * _step - Math.PI / 2;
        double longitude = (col + 0.5) * _step - Math.PI;
        return new Vector3((float)(Math.Cos(latitude) * Math.Sin(longitude)), (float)Math.Sin(latitude),
            (float)(Math.Cos(latitude) * Math.Cos(longitude))) * _radius;
    }
}

public struct EntityData
{
    public int id;
    public short protoId;
    public Vector3 pos;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Vector3 pos2;
    public Quaternion rot;
    public Quaternion rot2;
    public bool isDestroyed;
    public int itemRequired;
    public int paramCount;
}

public class PlanetFactory
{
    // Sand per metre that a reform cell's ground lies below dry land.
    private const int SandPerMetre = 10;

    public static bool batchBuild;

    private readonly PlanetData _planet;
    private readonly Stack<int> _freePrebuildIds = new Stack<int>();

    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public PowerSystem powerSystem;
    public PlatformSystem platformSystem;

    public PlanetFactory(PlanetData planet)
    {
        _planet = planet;
        powerSystem = new PowerSystem(this);
        platformSystem = new PlatformSystem(planet);
    }

    /// <summary>
    /// Stores the prebuild in a free slot, or at the cursor, and returns its id.
    /// </summary>
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        int id = _freePrebuildIds.Count > 0 ? _freePrebuildIds.Pop() : prebuildCursor++;
        Pools.Fit(ref prebuildPool, id);
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }

    /// <summary>
    /// Turns the prebuild into an entity with the power parts and the build collider its proto
    /// calls for, frees its slot and forms the power networks again.
    /// </summary>
    public void BuildFinally(Player player, int prebuildId, bool autoRefresh = true, bool flattenTerrain = true)
    {
        PrebuildData prebuild = prebuildPool[prebuildId];
        if (prebuild.id != prebuildId)
        {
            return;
        }
        prebuildPool[prebuildId] = default(PrebuildData);
        _freePrebuildIds.Push(prebuildId);

        int entityId = entityCursor++;
        Pools.Fit(ref entityPool, entityId);
        entityPool[entityId] = new EntityData { id = entityId, protoId = prebuild.protoId, pos = prebuild.pos };
        PrefabDesc desc = LDB.items.Select(prebuild.protoId)?.prefabDesc;
        if (desc != null)
        {
            if (desc.isPowerNode)
            {
                powerSystem.NewNodeComponent(entityId, desc.powerConnectDistance, desc.powerCoverRadius);
            }
            if (desc.isPowerGen)
            {
                powerSystem.NewGeneratorComponent(entityId);
            }
            if (desc.isPowerConsumer)
            {
                powerSystem.NewConsumerComponent(prebuild.pos);
            }
            ColliderData collider = desc.buildCollider;
            collider.pos = prebuild.pos + prebuild.rot * collider.pos;
            collider.q = prebuild.rot * collider.q;
            collider.objType = EObjectType.Entity;
            collider.isForBuild = true;
            _planet.physics.AddCollider(collider, PlanetPhysics.BuildLayer, true);
        }
        powerSystem.RefreshNetworks();
    }

    /// <summary>
    /// A building that the world starts with, made as the game makes it: a prebuild, built at once.
    /// It stands 0.2 m above the radius in the direction of pos, where the build grid puts it.
    /// </summary>
    public int Build(int protoId, Vector3 pos)
    {
        Vector3 onGround = pos.normalized * (_planet.realRadius + 0.2f);
        Quaternion rot = Maths.SphericalRotation(onGround, 0f);
        int id = AddPrebuildDataWithComponents(new PrebuildData
        {
            protoId = (short)protoId, pos = onGround, pos2 = onGround, rot = rot, rot2 = rot
        });
        BuildFinally(null, id);
        return entityCursor - 1;
    }

    public void BeginFlattenTerrain()
    {
    }

    public void EndFlattenTerrain()
    {
    }

    /// <summary>
    /// The sand that raising the points' ground to dry land costs, and that lowering it gives;
    /// changes nothing.
    /// </summary>
    public void ComputeFlattenTerrainReform(Vector3[] points, Vector3 center, float radius, int pointsCount,
        ref int costSandCount, ref int getSandCount, float fade0, float fade1)
    {
        costSandCount = 0;
        getSandCount = 0;
        for (int i = 0; i < pointsCount; i++)
        {
            float below = _planet.data.surfaceHeight - _planet.data.QueryHeight(points[i]);
            if (below > 0f)
            {
                costSandCount += Mathf.CeilToInt(below * SandPerMetre);
            }
            else
            {
                getSandCount += Mathf.FloorToInt(-below * SandPerMetre);
            }
        }
    }

    /// <summary>
    /// Lifts the ground within radius of center to dry land.
    /// </summary>
    public void FlattenTerrainReform(Vector3 center, float radius, int reformSize, bool veinBuried, float fade0)
    {
        _planet.data.SetGround(center, radius, _planet.data.surfaceHeight);
    }
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public float connectDistance;
    public float coverRadius;
}

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public int networkId;
}

public struct PowerConsumerComponent
{
    public int id;
    public int networkId;
    public Vector3 plugPos;
}

public class PowerSystem
{
    private readonly PlanetFactory _factory;

    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public int nodeCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public int consumerCursor = 1;

    public PowerSystem(PlanetFactory factory)
    {
        _factory = factory;
    }

    internal void NewNodeComponent(int entityId, float connectDistance, float coverRadius)
    {
        int id = nodeCursor++;
        Pools.Fit(ref nodePool, id);
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId, connectDistance = connectDistance, coverRadius = coverRadius };
    }

    internal void NewGeneratorComponent(int entityId)
    {
        int id = genCursor++;
        Pools.Fit(ref genPool, id);
        genPool[id] = new PowerGeneratorComponent { id = id, entityId = entityId };
    }

    internal void NewConsumerComponent(Vector3 plugPos)
    {
        int id = consumerCursor++;
        Pools.Fit(ref consumerPool, id);
        consumerPool[id] = new PowerConsumerComponent { id = id, plugPos = plugPos };
    }

    /// <summary>
    /// Two nodes link when their distance is within the larger of their connect distances; each
    /// linked group is a network, numbered from 1. A generator or consumer joins the network of a
    /// node whose cover radius reaches it, else none (0).
    /// </summary>
    internal void RefreshNetworks()
    {
        for (int i = 1; i < nodeCursor; i++)
        {
            nodePool[i].networkId = 0;
        }
        int networks = 0;
        for (int i = 1; i < nodeCursor; i++)
        {
            if (nodePool[i].networkId != 0)
            {
                continue;
            }
            nodePool[i].networkId = ++networks;
            Stack<int> open = new Stack<int>();
            open.Push(i);
            while (open.Count > 0)
            {
                int a = open.Pop();
                for (int b = 1; b < nodeCursor; b++)
                {
                    float reach = Math.Max(nodePool[a].connectDistance, nodePool[b].connectDistance);
                    if (nodePool[b].networkId == 0 && (NodePos(a) - NodePos(b)).magnitude <= reach)
                    {
                        nodePool[b].networkId = networks;
                        open.Push(b);
                    }
                }
            }
        }
        for (int i = 1; i < genCursor; i++)
        {
            genPool[i].networkId = CoveringNetwork(_factory.entityPool[genPool[i].entityId].pos);
        }
        for (int i = 1; i < consumerCursor; i++)
        {
            consumerPool[i].networkId = CoveringNetwork(consumerPool[i].plugPos);
        }
    }

    private Vector3 NodePos(int nodeId)
    {
        return _factory.entityPool[nodePool[nodeId].entityId].pos;
    }

    private int CoveringNetwork(Vector3 pos)
    {
        for (int i = 1; i < nodeCursor; i++)
        {
            if ((NodePos(i) - pos).magnitude <= nodePool[i].coverRadius)
            {
                return nodePool[i].networkId;
            }
        }
        return 0;
    }
}

public class PlanetPhysics
{
    /// <summary>
    /// The layer of buildings' build colliders.
    /// </summary>
    public const int BuildLayer = 18;

    private readonly Dictionary<Collider, ColliderData> _known = new Dictionary<Collider, ColliderData>();
    private readonly List<GameObject> _objects = new List<GameObject>();

    public NearColliderLogic nearColliderLogic = new NearColliderLogic();
    public RaycastLogic raycastLogic = new RaycastLogic();

    /// <summary>
    /// Whether the collider is one of the planet's, and its data.
    /// </summary>
    public bool GetColliderData(Collider collider, ref ColliderData data)
    {
        return _known.TryGetValue(collider, out data);
    }

    /// <summary>
    /// Puts a box in the scene: at data.pos, turned by data.q, with half extents data.ext. A known
    /// box is one of the planet's objects (a building, vein or plant); a build preview is not.
    /// </summary>
    public Collider AddCollider(ColliderData data, int layer, bool known)
    {
        GameObject gameObject = new GameObject { layer = layer };
        Collider collider = gameObject.AddComponent<Collider>();
        collider.center = data.pos;
        collider.rotation = data.q;
        collider.extents = data.ext;
        if (known)
        {
            _known[collider] = data;
        }
        _objects.Add(gameObject);
        return collider;
    }

    public void SetPlanetPhysicsColliderDirty()
    {
    }

    /// <summary>
    /// Takes the planet's boxes out of the scene, as when the player leaves it.
    /// </summary>
    public void Free()
    {
        foreach (GameObject gameObject in _objects)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        _objects.Clear();
        _known.Clear();
    }
}

public class NearColliderLogic
{
    public void ActiveCollidersInArea(Vector3 pos, float radius)
    {
    }
}

public class RaycastLogic
{
    public void NotifyBatchObjectRemove()
    {
    }
}

public class PlanetAudio
{
    public void SetPlanetAudioDirty()
    {
    }
}

internal static class Pools
{
    /// <summary>
    /// Doubles the pool until index fits.
    /// </summary>
    public static void Fit<T>(ref T[] pool, int index)
    {
        while (index >= pool.Length)
        {
            Array.Resize(ref pool, pool.Length * 2);
        }
    }
}
