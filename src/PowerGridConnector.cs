/*
 * Plans and places power towers on the local planet so that separate power networks merge into one
 * and consumers with no network get covered. Run checks that the planet and its build data are
 * loaded, picks tower types from config and unlock state, and hands off to Execute. Execute scans
 * real nodes, prebuild ghosts and consumers, then chains the disconnected components together by
 * repeatedly linking the closest pair of nodes. It then places coverage towers, and finally paves
 * water or lava foundations and either builds the plan or leaves it as ghosts. Every existing,
 * ghost and planned tower position goes into one shared spatial hash, so each new placement keeps
 * its spacing against all of them. All distances are straight-line chords between unit direction
 * vectors, scaled by a planet radius raised 0.2 m above the surface.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AutoConnectPower
{
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class AutoConnectPowerPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// Instances are single-use: Run creates one per invocation, and its lists and counters
    /// accumulate through Scan, ConnectNetworks, PlanCoverage and Build in that order.
    /// </summary>
    internal sealed class PowerGridConnector
    {
        /// <summary>
        /// Item ids for the two tower kinds. When only one kind is used, TeslaId is chosen if it is
        /// usable, and in Alternate mode chains switch between these two ids.
        /// </summary>
        public const int TeslaId = 2201;
        public const int WirelessId = 2202;
        /// <summary>
        /// Minimum straight-line gap in metres between any two power points. It is enforced against
        /// the shared hash in TryPlaceAt and between towers of the chain being built in
        /// TryPlaceTower.
        /// </summary>
        private const float MinTowerSpacing = 3.6f;
        // 每步距离相对连接距离留出的安全余量。
        private const float ChainSafety = 1.2f;
        /// <summary>
        /// Smallest step allowed. A chain stops when connect distance minus ChainSafety falls below
        /// it, and EstimateLinkTowers uses it as the floor for its step length.
        /// </summary>
        private const float MinStep = 1.0f;
        /// <summary>
        /// 3×3 patch; FoundationCells must match it.
        /// </summary>
        private const int FoundationSize = 3;
        /// <summary>
        /// Also the minimum count of foundation items CanAffordFoundation requires before an
        /// underwater spot is accepted.
        /// </summary>
        private const int FoundationCells = 9;
        /// <summary>
        /// The brush type goes to ReformSnap, and the radius goes to both the sand estimate and the
        /// actual flattening, so the two calls work on the same area.
        /// </summary>
        private const int FoundationBrushType = 1;
        private const float FoundationBrushRadius = 2.972838f;
        /// <summary>
        /// Fractions of the step limit, tried longest first for each chain step. With a limit of 10
        /// m, the step lengths tried are 10, 8.5, 7 and 5.5 m.
        /// </summary>
        private static readonly float[] StepFactors = new float[] { 1.0f, 0.85f, 0.7f, 0.55f };
        /// <summary>
        /// Lateral offsets in degrees, tried at 2 m around each chain step point. TryPlaceTower
        /// always uses the unrotated point for index 0, so the leading 0 stands for the exact
        /// desired spot.
        /// </summary>
        private static readonly float[] ChainLateralAngles = new float[]
        {
            0, 20, -20, 40, -40, 60, -60, 90, -90, 120, -120, 150, -150, 180
        };
        /// <summary>
        /// Same idea for coverage placement: fewer angles, used with a 5 m lateral offset.
        /// </summary>
        private static readonly float[] CoverageLateralAngles = new float[]
        {
            0, 45, -45, 90, -90, 135, -135, 180
        };

        private readonly PlanetData _planet;
        private readonly PlanetFactory _factory;
        private readonly PowerSystem _power;
        private readonly Player _player;
        /// <summary>
        /// Radius at which every direction is turned into a position and every chord is measured.
        /// </summary>
        private readonly float _radius;
        /// <summary>
        /// When false, IsUnderwater always returns false and foundation logic never triggers.
        /// </summary>
        private readonly bool _hasWater;
        private readonly float _waterLevel;
        /// <summary>
        /// Equal to _primaryId whenever alternation is off.
        /// </summary>
        private readonly int _primaryId;
        private readonly int _secondaryId;
        private readonly bool _alternate;
        /// <summary>
        /// Cover radius of the primary tower. It sets the ring size for coverage candidates even in
        /// Alternate mode.
        /// </summary>
        private readonly float _primaryCover;
        private readonly bool _autoFoundation;

        // 已有与已规划的电力节点位置，按 8 m 格子分桶，
        // 查询间距时只看 3×3×3 的相邻格子。
        private readonly PointHash _powerPoints = new PointHash(8.0f);
        /// <summary>
        /// Nodes treated as joined to the main grid: the largest component, every merged component,
        /// and every planned chain or coverage tower. Chains target this list and nearest-node
        /// lookups scan it.
        /// </summary>
        private readonly List<ConnNode> _connected = new List<ConnNode>();
        /// <summary>
        /// Towers to build, in planning order. AddPlanTower and RemovePlanTower keep this list and
        /// the spatial hash in step.
        /// </summary>
        private readonly List<PlannedTower> _plan = new List<PlannedTower>();
        /// <summary>
        /// Components not yet joined to _connected. ConnectNetworks empties it, either by linking
        /// each component or by dropping it as a failed link.
        /// </summary>
        private readonly List<PowerComponent> _remaining = new List<PowerComponent>();
        /// <summary>
        /// Directions of consumers still needing power. The bool arrays in PlanCoverage and the
        /// counting helpers are indexed in parallel with this list.
        /// </summary>
        private readonly List<Vector3> _uncoveredDirs = new List<Vector3>();

        /// <summary>
        /// Count of distinct real network ids found by Scan, reported as the "before" network
        /// figure.
        /// </summary>
        private int _networkCount;
        private int _ghostComponentCount;
        /// <summary>
        /// Real generator components plus ghost power nodes whose prefab is also a generator.
        /// </summary>
        private int _generatorCount;
        /// <summary>
        /// True when at least one real or ghost component exists to serve as the starting grid.
        /// </summary>
        private bool _hasGrid;
        private int _failedLinks;
        private int _failedCoverage;

        /// <summary>
        /// Foundation statistics filled in by PaveFoundations and shown in the final tip.
        /// </summary>
        private int _foundationPaved;
        private int _foundationSkipped;
        private int _foundationItemsUsed;
        private int _foundationSandUsed;
        // 铺地基时 ReformSnap 的输出缓冲（3×3 地块）。
        private readonly Vector3[] _foundationPoints = new Vector3[FoundationCells];
        /// <summary>
        /// ReformSnap writes reform indices here, paired one-to-one with _foundationPoints; a
        /// negative index marks a cell with no reform entry.
        /// </summary>
        private readonly int[] _foundationIndices = new int[FoundationCells];
        // 建造碰撞检测所用的层掩码（层 11、17、18）。
        private const int BuildCollisionMask = 395264;
        /// <summary>
        /// Shared across instances. OverlapBoxNonAlloc writes at most 512 hits into it, and any
        /// further overlaps are not seen.
        /// </summary>
        private static readonly Collider[] TmpColliders = new Collider[512];

        /// <summary>
        /// Resolves tower types once. Run has already checked that at least one of the two is a
        /// usable power tower.
        /// </summary>
        private PowerGridConnector(PlanetData planet, TowerMode mode)
        {
            _planet = planet;
            _factory = planet.factory;
            _power = _factory.powerSystem;
            _player = GameMain.mainPlayer;
            // Every node and planned tower is measured at this same radius, so chord values are
            // consistent between existing and planned points.
            _radius = planet.realRadius + 0.2f;
            // Treats the planet as having water or lava if its type is Ocean or Vocano, if it has
            // a water item, or if its water height is meaningfully non-zero.
            _hasWater = planet.type == EPlanetType.Ocean || planet.type == EPlanetType.Vocano
                        || planet.waterItemId != 0 || Mathf.Abs(planet.waterHeight) > 0.01f;
            // Surface level of the water or lava, measured from the planet centre; IsUnderwater
            // compares terrain height against it.
            _waterLevel = planet.realRadius + planet.waterHeight;
            // Auto foundation defaults to on when the config entry is missing.
            _autoFoundation = AutoConnectPowerPlugin.AutoFoundation?.Value ?? true;

            ItemProto tesla = LDB.items?.Select(TeslaId);
            ItemProto wireless = LDB.items?.Select(WirelessId);
            bool hasTesla = IsPowerTower(tesla) && IsItemUnlocked(TeslaId);
            bool hasWireless = IsPowerTower(wireless) && IsItemUnlocked(WirelessId);

            // Alternation needs both tower kinds usable; otherwise the code falls back to a single
            // kind.
            if (mode == TowerMode.Alternate && hasTesla && hasWireless)
            {
                _primaryId = TeslaId;
                _secondaryId = WirelessId;
                _alternate = true;
            }
            else
            {
                // 只用一种塔：有感应塔就用感应塔，否则用无线输电塔。
                _primaryId = hasTesla ? TeslaId : WirelessId;
                _secondaryId = _primaryId;
                _alternate = false;
            }
            _primaryCover = TowerCover(_primaryId);
        }

        /// <summary>
        /// Entry point. Each precondition failure shows a tip and returns before any state is
        /// built.
        /// </summary>
        public static void Run()
        {
            PlanetData planet = GameMain.localPlanet;
            if (planet == null || planet.factory == null || !planet.factoryLoaded
                || planet.factory.powerSystem == null)
            {
                AutoConnectPowerPlugin.Tip("当前星球的电网尚未加载");
                return;
            }
            if (planet.type == EPlanetType.Gas)
            {
                AutoConnectPowerPlugin.Tip("气体行星不需要连接电网");
                return;
            }
            if (GameMain.mainPlayer == null || planet.aux == null || planet.data == null)
            {
                AutoConnectPowerPlugin.Tip("当前星球的建造数据尚未加载");
                return;
            }
            // At least one tower kind must be both a power node prototype and unlocked.
            if (!IsUsableTower(TeslaId) && !IsUsableTower(WirelessId))
            {
                AutoConnectPowerPlugin.Tip("尚未解锁电力感应塔或无线输电塔");
                return;
            }

            // When the config entries are null, tower mode defaults to Alternate and placement
            // defaults to Ghost.
            TowerMode mode = AutoConnectPowerPlugin.TowerModeConfig?.Value ?? TowerMode.Alternate;
            PowerGridConnector connector = new PowerGridConnector(planet, mode);
            connector.Execute(AutoConnectPowerPlugin.PlacementModeConfig?.Value ?? PlacementMode.Ghost);
        }

        private static bool IsUsableTower(int itemId)
        {
            ItemProto item = LDB.items?.Select(itemId);
            return IsPowerTower(item) && IsItemUnlocked(itemId);
        }

        /// <summary>
        /// Sandbox tools unlock everything, and a null history is also treated as unlocked.
        /// </summary>
        private static bool IsItemUnlocked(int itemId)
        {
            if (GameMain.sandboxToolsEnabled)
            {
                return true;
            }
            GameHistoryData history = GameMain.history;
            return history == null || history.ItemUnlocked(itemId);
        }

        private static bool IsPowerTower(ItemProto item)
        {
            return item != null && item.prefabDesc != null && item.prefabDesc.isPowerNode;
        }

        /// <summary>
        /// Returns 0 for an unknown prototype. In chain planning that value is combined with
        /// Mathf.Max, so the current node's reach still applies.
        /// </summary>
        private float TowerConnect(int protoId)
        {
            ItemProto item = LDB.items.Select(protoId);
            if (item == null || item.prefabDesc == null)
            {
                return 0f;
            }
            return item.prefabDesc.powerConnectDistance;
        }

        private float TowerCover(int protoId)
        {
            ItemProto item = LDB.items.Select(protoId);
            if (item == null || item.prefabDesc == null)
            {
                return 0f;
            }
            return item.prefabDesc.powerCoverRadius;
        }

        /// <summary>
        /// Runs scan, network linking, coverage, then build, and reports before and after counts in
        /// one tip plus a timed log line.
        /// </summary>
        private void Execute(PlacementMode placement)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            Scan();
            // With no grid, the message tells apart "power consumers exist but no grid" from
            // "nothing to connect at all".
            if (!_hasGrid)
            {
                AutoConnectPowerPlugin.Tip(_uncoveredDirs.Count > 0
                    ? "本星球没有可用的电网，无法自动连接"
                    : "本星球没有需要连接的电力设备");
                return;
            }
            // Nothing to do: at most one network, no remaining components and no uncovered
            // consumers.
            if (_networkCount <= 1 && _remaining.Count == 0 && _uncoveredDirs.Count == 0)
            {
                AutoConnectPowerPlugin.Tip(_generatorCount == 0
                    ? "电网已连通，但本星球没有发电机，无法供电"
                    : "电网已全部连通，无需处理");
                return;
            }
            // Continues anyway, since merging networks is still possible without a generator.
            if (_generatorCount == 0)
            {
                AutoConnectPowerPlugin.Log?.LogWarning("本星球没有发电机，只能合并现有电网，无法为无供电设备提供电力。");
            }

            if (_remaining.Count > 0)
            {
                ConnectNetworks();
            }

            // Runs after ConnectNetworks so coverage towers can link to chain towers already in
            // _connected.
            PlanCoverage();

            // An empty plan means every attempted link and coverage failed, or nothing needed
            // towers.
            if (_plan.Count == 0)
            {
                string reason = "没有找到可放置连接塔的位置（可能被地形、水面/熔岩或建筑阻挡）";
                if (_failedLinks > 0 || _failedCoverage > 0)
                {
                    reason = string.Format("未能连接：{0} 条线路、{1} 个设备被地形或建筑阻挡",
                        _failedLinks, _failedCoverage);
                }
                AutoConnectPowerPlugin.Tip(reason);
                return;
            }

            int built;
            int ghosts;
            Build(placement, out built, out ghosts);

            // These counts are taken after Build. CountNetworks and CountUncoveredConsumers read
            // the live pools, while CountPlannedCoverage uses the plan after foundation skips.
            int towers = _plan.Count;
            int coveredNow = CountPlannedCoverage();
            int networksAfter = CountNetworks();
            int uncoveredAfter = CountUncoveredConsumers();
            sw.Stop();

            string message;
            // The before-to-after format is used only when something was actually built; otherwise
            // the tip reports ghosts and the network count found at scan.
            if (placement == PlacementMode.Direct && built > 0)
            {
                message = string.Format("自动连接电网：建成 {0} 座，虚影 {1} 座；电网 {2}→{3}，无供电设备 {4}→{5}",
                    built, ghosts, _networkCount, networksAfter, _uncoveredDirs.Count, uncoveredAfter);
            }
            else
            {
                message = string.Format("自动连接电网：生成 {0} 个虚影（共 {1} 座），建成后合并 {2} 个电网",
                    ghosts, towers, _networkCount);
                if (coveredNow > 0)
                {
                    message += string.Format("，覆盖 {0} 个设备", coveredNow);
                }
            }
            if (_ghostComponentCount > 0)
            {
                message += string.Format("，虚影电网 {0} 个", _ghostComponentCount);
            }
            if (_autoFoundation)
            {
                if (_foundationPaved > 0)
                {
                    message += string.Format("，铺地基 {0} 处（地基 {1}，沙土 {2}）",
                        _foundationPaved, _foundationItemsUsed, _foundationSandUsed);
                }
                if (_foundationSkipped > 0)
                {
                    message += string.Format("，{0} 座水面/熔岩塔因地基不足跳过", _foundationSkipped);
                }
                // Warns only when every submerged tower failed to get foundation.
                if (_foundationPaved == 0 && _foundationSkipped > 0)
                {
                    AutoConnectPowerPlugin.Log?.LogWarning("自动铺地基未成功：检查地基物品（1131）和沙土。");
                }
            }
            if (_failedLinks > 0 || _failedCoverage > 0)
            {
                message += string.Format("；{0} 条线路、{1} 个设备未能连接", _failedLinks, _failedCoverage);
            }
            AutoConnectPowerPlugin.Tip(message);
            AutoConnectPowerPlugin.Log?.LogInfo(string.Format("自动连接电网：建成 {0}，虚影 {1}，电网 {2}→{3}，地基 {4}/{5}，耗时 {6}ms",
                built, ghosts, _networkCount, networksAfter, _foundationPaved, _foundationSkipped, sw.ElapsedMilliseconds));
        }

        // ===================================================================
        // 扫描：现有电网、虚影与无供电设备
        // ===================================================================

        private void Scan()
        {
            // Real nodes are grouped by networkId into components; ghost nodes are grouped by
            // reach in BuildGhostComponents.
            Dictionary<int, PowerComponent> realComponents = new Dictionary<int, PowerComponent>();
            List<ConnNode> allRealNodes = new List<ConnNode>();
            List<ConnNode> allGhostNodes = new List<ConnNode>();
            List<Vector3> allGhostConsumers = new List<Vector3>();

            PowerNodeComponent[] nodePool = _power.nodePool;
            EntityData[] entityPool = _factory.entityPool;
            if (nodePool != null)
            {
                // A pool slot is live only when its id equals its index; the cursor bounds the
                // used part of the pool.
                for (int i = 1; i < _power.nodeCursor; i++)
                {
                    if (nodePool[i].id != i)
                    {
                        continue;
                    }
                    int eid = nodePool[i].entityId;
                    // Guards against entity ids outside the entity pool before indexing it.
                    if (eid <= 0 || eid >= entityPool.Length)
                    {
                        continue;
                    }
                    EntityData entity = entityPool[eid];
                    if (entity.id == 0)
                    {
                        continue;
                    }
                    // Normalizing a near-zero position gives a near-zero vector, so the
                    // sqrMagnitude check drops such entries.
                    Vector3 dir = entity.pos.normalized;
                    if (dir.sqrMagnitude < 0.5f)
                    {
                        continue;
                    }
                    // Nodes with no positive network id are not part of any network and are
                    // skipped.
                    int netId = nodePool[i].networkId;
                    if (netId <= 0)
                    {
                        continue;
                    }
                    PowerComponent comp;
                    if (!realComponents.TryGetValue(netId, out comp))
                    {
                        comp = new PowerComponent { NetworkId = netId };
                        realComponents[netId] = comp;
                    }
                    ConnNode rn = new ConnNode(dir, nodePool[i].connectDistance, nodePool[i].coverRadius, false);
                    comp.Nodes.Add(rn);
                    allRealNodes.Add(rn);
                    // Existing nodes enter the spacing hash so new towers keep MinTowerSpacing
                    // from them.
                    _powerPoints.Add(dir * _radius);
                }
            }
            // Taken before ghost merging, so it counts only real networks.
            _networkCount = realComponents.Count;

            PowerGeneratorComponent[] genPool = _power.genPool;
            if (genPool != null)
            {
                // Counts live generator slots the same way, with id equal to index.
                for (int i = 1; i < _power.genCursor; i++)
                {
                    if (genPool[i].id == i)
                    {
                        _generatorCount++;
                    }
                }
            }

            // Adds ghost nodes to the hash and may raise _generatorCount.
            ScanPrebuilds(allGhostNodes, allGhostConsumers);
            List<PowerComponent> ghostComponents = BuildGhostComponents(allGhostNodes);
            _ghostComponentCount = ghostComponents.Count;

            // 按节点数从大到小排序，最大的电网作为已连接的起点。
            List<PowerComponent> realList = new List<PowerComponent>(realComponents.Values);
            // Descending order makes realList[0] the largest network, and makes FindGhostHost try
            // larger networks first.
            realList.Sort((a, b) => b.Nodes.Count.CompareTo(a.Nodes.Count));

            // 能接上现有电网的虚影电网并入该电网，其余虚影电网留待连接。
            if (realList.Count > 0 && ghostComponents.Count > 0)
            {
                // Iterates backwards so RemoveAt does not shift entries still to be visited.
                for (int i = ghostComponents.Count - 1; i >= 0; i--)
                {
                    PowerComponent host = FindGhostHost(realList, ghostComponents[i]);
                    if (host != null)
                    {
                        host.Nodes.AddRange(ghostComponents[i].Nodes);
                        ghostComponents.RemoveAt(i);
                    }
                }
            }

            // The largest real network seeds _connected; all other real and unhosted ghost
            // components must be linked to it.
            if (realList.Count > 0)
            {
                foreach (ConnNode n in realList[0].Nodes)
                {
                    _connected.Add(n);
                }
                for (int i = 1; i < realList.Count; i++)
                {
                    _remaining.Add(realList[i]);
                }
                foreach (PowerComponent comp in ghostComponents)
                {
                    _remaining.Add(comp);
                }
            }
            else if (ghostComponents.Count > 0)
            {
                // Without real networks, the largest ghost component becomes the starting grid
                // instead.
                ghostComponents.Sort((a, b) => b.Nodes.Count.CompareTo(a.Nodes.Count));
                foreach (ConnNode n in ghostComponents[0].Nodes)
                {
                    _connected.Add(n);
                }
                for (int i = 1; i < ghostComponents.Count; i++)
                {
                    _remaining.Add(ghostComponents[i]);
                }
            }
            // If this is false, _connected stays empty and Execute stops.
            _hasGrid = realList.Count > 0 || ghostComponents.Count > 0;

            PowerConsumerComponent[] consumerPool = _power.consumerPool;
            if (consumerPool != null)
            {
                for (int i = 1; i < _power.consumerCursor; i++)
                {
                    // Only consumers with networkId 0, meaning not yet powered, are considered.
                    if (consumerPool[i].id != i || consumerPool[i].networkId != 0)
                    {
                        continue;
                    }
                    Vector3 dir = consumerPool[i].plugPos.normalized;
                    if (dir.sqrMagnitude < 0.5f)
                    {
                        continue;
                    }
                    // A real unpowered consumer already inside a ghost node's cover radius is left
                    // out, since that ghost will cover it once built.
                    if (!IsCoveredByNodes(dir, allGhostNodes))
                    {
                        _uncoveredDirs.Add(dir);
                    }
                }
            }

            // Ghost consumers have no network id yet, so they are checked against both real and
            // ghost node coverage.
            foreach (Vector3 c in allGhostConsumers)
            {
                if (!IsCoveredByNodes(c, allRealNodes) && !IsCoveredByNodes(c, allGhostNodes))
                {
                    _uncoveredDirs.Add(c);
                }
            }
        }

        /// <summary>
        /// Turns live prebuilds with a known prototype into ghost power nodes or ghost consumer
        /// directions. A prefab that is both a power node and a consumer counts only as a node.
        /// </summary>
        private void ScanPrebuilds(List<ConnNode> ghostNodes, List<Vector3> ghostConsumers)
        {
            PrebuildData[] pool = _factory.prebuildPool;
            if (pool == null)
            {
                return;
            }
            for (int i = 1; i < _factory.prebuildCursor; i++)
            {
                PrebuildData pb = pool[i];
                if (pb.id != i || pb.isDestroyed)
                {
                    continue;
                }
                ItemProto item = LDB.items?.Select(pb.protoId);
                if (item == null || item.prefabDesc == null)
                {
                    continue;
                }
                Vector3 dir = pb.pos.normalized;
                if (dir.sqrMagnitude < 0.5f)
                {
                    continue;
                }
                if (item.prefabDesc.isPowerNode)
                {
                    ghostNodes.Add(new ConnNode(dir, item.prefabDesc.powerConnectDistance, item.prefabDesc.powerCoverRadius, true));
                    // Ghost towers also reserve their spacing in the shared hash.
                    _powerPoints.Add(dir * _radius);
                    if (item.prefabDesc.isPowerGen)
                    {
                        _generatorCount++;
                    }
                }
                else if (item.prefabDesc.isPowerConsumer)
                {
                    ghostConsumers.Add(dir);
                }
            }
        }

        /// <summary>
        /// Incremental union by reach. Each node gathers every existing component it can reach,
        /// starts a new one if none, or merges all of them into the first. Example: if A and C form
        /// separate components and B reaches both, adding B leaves one component holding A, B and
        /// C. New components get negative NetworkIds, which keeps them apart from real network ids.
        /// </summary>
        private List<PowerComponent> BuildGhostComponents(List<ConnNode> ghostNodes)
        {
            List<PowerComponent> components = new List<PowerComponent>();
            foreach (ConnNode gn in ghostNodes)
            {
                List<PowerComponent> connected = new List<PowerComponent>();
                foreach (PowerComponent comp in components)
                {
                    if (ComponentNear(comp, gn))
                    {
                        connected.Add(comp);
                    }
                }
                PowerComponent target;
                if (connected.Count == 0)
                {
                    target = new PowerComponent { NetworkId = -1 - components.Count };
                    components.Add(target);
                }
                else
                {
                    target = connected[0];
                    for (int i = 1; i < connected.Count; i++)
                    {
                        target.Nodes.AddRange(connected[i].Nodes);
                        components.Remove(connected[i]);
                    }
                }
                target.Nodes.Add(gn);
            }
            return components;
        }

        /// <summary>
        /// Two nodes link when their chord is within the larger of their connect distances, less
        /// 0.1 m. With connect distances of 20 and 10, the threshold is 19.9 m.
        /// </summary>
        private bool ComponentNear(PowerComponent component, ConnNode node)
        {
            for (int i = 0; i < component.Nodes.Count; i++)
            {
                ConnNode other = component.Nodes[i];
                float maxConnect = Mathf.Max(other.Connect, node.Connect);
                if (Chord(other.Dir, node.Dir) <= maxConnect - 0.1f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first component, in list order, that any ghost node can reach, or null if
        /// none can.
        /// </summary>
        private PowerComponent FindGhostHost(List<PowerComponent> components, PowerComponent ghost)
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (IsReachable(ghost.Nodes, components[i].Nodes))
                {
                    return components[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Uses each node's own cover radius and compares squared values, so no square root is
        /// taken.
        /// </summary>
        private bool IsCoveredByNodes(Vector3 dir, List<ConnNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                ConnNode node = nodes[i];
                if (SqrChord(dir, node.Dir) <= node.Cover * node.Cover)
                {
                    return true;
                }
            }
            return false;
        }

        // ===================================================================
        // 连接电网：每次取最近的一对节点，规划一条连接塔链
        // ===================================================================

        private void ConnectNetworks()
        {
            // 始终取最近的电网对（电网数很小，直接扫描）
            while (_remaining.Count > 0)
            {
                // Scans every node of every remaining component against every connected node, so
                // the cost grows with the product of their sizes.
                int bestRemaining = -1;
                int bestNodeIndex = -1;
                int bestConnected = -1;
                float bestDist = float.MaxValue;
                for (int ri = 0; ri < _remaining.Count; ri++)
                {
                    PowerComponent cand = _remaining[ri];
                    for (int ni = 0; ni < cand.Nodes.Count; ni++)
                    {
                        ConnNode node = cand.Nodes[ni];
                        for (int ci = 0; ci < _connected.Count; ci++)
                        {
                            float d = Chord(node.Dir, _connected[ci].Dir);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                bestRemaining = ri;
                                bestNodeIndex = ni;
                                bestConnected = ci;
                            }
                        }
                    }
                }
                // Reached only when no pair exists, for example when the remaining components hold
                // no nodes.
                if (bestRemaining < 0)
                {
                    break;
                }

                PowerComponent remaining = _remaining[bestRemaining];
                ConnNode n1 = _connected[bestConnected];
                ConnNode n2 = remaining.Nodes[bestNodeIndex];
                List<PlannedTower> chain = null;
                // On failure, the component is dropped for good and counted in _failedLinks, so
                // the loop cannot retry it forever.
                if (!TryPlanChain(n1, n2, out chain))
                {
                    _failedLinks++;
                    AutoConnectPowerPlugin.Log?.LogWarning(string.Format(
                        "无法连接电网 {0}（{1:F0}m）", remaining.NetworkId, bestDist));
                    _remaining.RemoveAt(bestRemaining);
                    continue;
                }

                // 链上的塔与对方电网的节点都并入已连接集合。
                List<ConnNode> added = new List<ConnNode>();
                foreach (PlannedTower tower in chain)
                {
                    AddPlanTower(tower);
                    // Chain towers join _connected as non-ghost nodes, so PlanCoverage counts
                    // their cover through _plan rather than through the ghost-node pass.
                    ConnNode towerNode = new ConnNode(tower.Dir, tower.Connect, tower.Cover, false);
                    _connected.Add(towerNode);
                    added.Add(towerNode);
                }
                foreach (ConnNode n in remaining.Nodes)
                {
                    _connected.Add(n);
                    added.Add(n);
                }
                // Removed before merging so MergeRemainingByPlan does not see the component it
                // just joined.
                _remaining.RemoveAt(bestRemaining);
                MergeRemainingByPlan(added);
            }
        }

        /// <summary>
        /// Absorbs remaining components that the new chain or the newly joined nodes can reach
        /// without extra towers. It repeats until a full pass merges nothing, and each absorbed
        /// component's nodes join the frontier, so indirect chains of reach are followed.
        /// </summary>
        private void MergeRemainingByPlan(List<ConnNode> added)
        {
            if (added.Count == 0 || _remaining.Count == 0)
            {
                return;
            }
            List<ConnNode> frontier = new List<ConnNode>(added);
            bool merged = true;
            while (merged)
            {
                merged = false;
                // Iterates backwards because matches are removed in place.
                for (int i = _remaining.Count - 1; i >= 0; i--)
                {
                    PowerComponent comp = _remaining[i];
                    if (IsReachable(comp.Nodes, frontier))
                    {
                        foreach (ConnNode n in comp.Nodes)
                        {
                            _connected.Add(n);
                            frontier.Add(n);
                        }
                        _remaining.RemoveAt(i);
                        merged = true;
                    }
                }
            }
        }

        /// <summary>
        /// True if any node of the first list is within reach of any node of the second; this is a
        /// full pairwise check.
        /// </summary>
        private bool IsReachable(List<ConnNode> nodes, List<ConnNode> frontier)
        {
            for (int n = 0; n < nodes.Count; n++)
            {
                ConnNode a = nodes[n];
                for (int f = 0; f < frontier.Count; f++)
                {
                    ConnNode b = frontier[f];
                    float dist = Chord(a.Dir, b.Dir);
                    float maxConnect = Mathf.Max(a.Connect, b.Connect);
                    // 在连接距离内留 0.1 m 余量。
                    if (dist <= maxConnect - 0.1f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // ===================================================================
        // 覆盖：为无供电设备规划塔，必要时再接一条链到电网
        // ===================================================================

        private void PlanCoverage()
        {
            // Coverage needs a grid to link back to, so it is skipped when _connected is empty.
            if (_uncoveredDirs.Count == 0 || _connected.Count == 0)
            {
                return;
            }
            bool[] covered = new bool[_uncoveredDirs.Count];
            // Towers already planned by ConnectNetworks may cover some consumers, which avoids
            // placing redundant towers.
            foreach (PlannedTower tower in _plan)
            {
                MarkCoveredBy(tower, covered);
            }
            // Ghost nodes that merged into the grid will provide cover once built, so consumers
            // inside their radius are also marked covered.
            foreach (ConnNode node in _connected)
            {
                if (node.IsGhost)
                {
                    MarkCoveredBy(node.Dir, node.Cover, covered);
                }
            }

            // Greedy in list order: each uncovered consumer gets at most one chosen tower, and
            // that tower's coverage then excludes later consumers.
            for (int i = 0; i < _uncoveredDirs.Count; i++)
            {
                if (covered[i])
                {
                    continue;
                }
                Vector3 cDir = _uncoveredDirs[i];

                // 离设备最近的已连接节点决定候选落点的朝向。
                float gridDist;
                // The nearest connected node sets the orientation of the candidate ring, so
                // candidates start on the side facing the grid.
                int nearGrid = FindNearestConnected(cDir, out gridDist);
                if (nearGrid < 0)
                {
                    continue;
                }

                // 按新覆盖设备数、所需连接塔数与离电网距离评分。
                PlannedTower best = null;
                float bestScore = float.MinValue;
                foreach (Vector3 desired in CoverageCandidates(cDir, _connected[nearGrid].Dir))
                {
                    PlannedTower tower;
                    // No from-node limit and no local spacing list here; only snapping, the water
                    // rule, the hash spacing and collisions filter candidates.
                    if (!TryPlaceTower(desired, _primaryId, false, default(Vector3),
                        0, 5f, CoverageLateralAngles, null, out tower))
                    {
                        continue;
                    }
                    // Snapping and lateral shifts can move the tower, so the code re-checks that
                    // it still covers this consumer, with a 0.05 m margin.
                    if (Chord(tower.Dir, cDir) > tower.Cover - 0.05f)
                    {
                        continue;
                    }
                    int newly = CountUncoveredCovered(tower.Dir, tower.Cover, covered);
                    if (newly <= 0)
                    {
                        continue;
                    }
                    int chainCost = EstimateLinkTowers(tower, _connected[nearGrid]);
                    // Coverage count dominates, then the estimated link tower count, then the
                    // distance to the grid. Example: 3 newly covered, 2 link towers and 40 m give
                    // 300000 - 1000 - 40 = 298960, which beats any candidate covering only 2.
                    float s = newly * 100000f - chainCost * 500f - Chord(tower.Dir, _connected[nearGrid].Dir);
                    if (s > bestScore)
                    {
                        bestScore = s;
                        best = tower;
                    }
                }

                if (best == null)
                {
                    _failedCoverage++;
                    continue;
                }

                AddPlanTower(best);
                // Snapshot taken so the coverage marks can be rolled back if no link chain can be
                // planned.
                bool[] coveredBefore = (bool[])covered.Clone();
                MarkCoveredBy(best, covered);

                // 新塔连不上电网时规划一条链接过去；规划失败则撤销该塔。
                int nearBest = FindNearestConnected(best.Dir, out gridDist);
                if (nearBest >= 0)
                {
                    ConnNode target = _connected[nearBest];
                    float maxConnect = Mathf.Max(best.Connect, target.Connect);
                    // Links directly when within the larger connect distance less 0.05 m;
                    // otherwise a chain is planned.
                    if (gridDist > maxConnect - 0.05f)
                    {
                        List<PlannedTower> link;
                        ConnNode start = new ConnNode(best.Dir, best.Connect, best.Cover, false);
                        if (TryPlanChain(start, target, out link))
                        {
                            foreach (PlannedTower lt in link)
                            {
                                AddPlanTower(lt);
                                _connected.Add(new ConnNode(lt.Dir, lt.Connect, lt.Cover, false));
                                // Link towers also cover consumers along their way.
                                MarkCoveredBy(lt, covered);
                            }
                        }
                        else
                        {
                            // Undoes both the plan entry and its hash reservation, then restores
                            // the coverage marks.
                            RemovePlanTower(best);
                            covered = coveredBefore;
                            _failedCoverage++;
                            continue;
                        }
                    }
                    // The coverage tower joins _connected only once it is linked, so later chains
                    // and coverage can attach to it.
                    _connected.Add(new ConnNode(best.Dir, best.Connect, best.Cover, false));
                }
            }
        }

        // 以设备为中心、以朝电网的方向为基准，在覆盖半径的几个比例上
        // 按角度环绕生成候选落点。
        private IEnumerable<Vector3> CoverageCandidates(Vector3 consumerDir, Vector3 gridDir)
        {
            // Projects the grid direction onto the plane tangent to the sphere at the consumer,
            // giving a "toward the grid" axis for angle 0.
            Vector3 tangent = gridDir - consumerDir * Vector3.Dot(gridDir, consumerDir);
            // When the grid lies straight above or below the consumer, the projection vanishes and
            // a world axis is used instead.
            if (tangent.sqrMagnitude < 1e-6f)
            {
                tangent = Vector3.Cross(consumerDir, Vector3.up);
                if (tangent.sqrMagnitude < 1e-6f)
                {
                    tangent = Vector3.Cross(consumerDir, Vector3.right);
                }
            }
            tangent.Normalize();
            Vector3 bitangent = Vector3.Cross(consumerDir, tangent).normalized;
            // A floor of 1 m keeps the ring from collapsing if the cover radius is 0.
            float cover = Mathf.Max(1f, _primaryCover);
            // Three rings at 98%, 80% and 60% of the cover radius, with 12 angles each, give 36
            // candidates, outer ring first.
            float[] distances = { 0.98f, 0.80f, 0.60f };
            float[] angles =
            {
                0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180
            };
            for (int d = 0; d < distances.Length; d++)
            {
                for (int a = 0; a < angles.Length; a++)
                {
                    float r = angles[a] * Mathf.Deg2Rad;
                    // The metre offset is divided by the radius to work on the unit sphere. With
                    // cover 20 and radius 200.2, the outer ring offset is about 0.098 before
                    // renormalizing.
                    Vector3 offset = (tangent * Mathf.Cos(r) + bitangent * Mathf.Sin(r))
                                     * (distances[d] * cover / _radius);
                    yield return (consumerDir + offset).normalized;
                }
            }
        }

        /// <summary>
        /// Counts still-unmarked consumers within the radius without changing the array, so
        /// candidates can be scored side by side.
        /// </summary>
        private int CountUncoveredCovered(Vector3 dir, float cover, bool[] covered)
        {
            int count = 0;
            float sqrRadius = cover * cover;
            for (int i = 0; i < _uncoveredDirs.Count; i++)
            {
                if (!covered[i] && SqrChord(dir, _uncoveredDirs[i]) <= sqrRadius)
                {
                    count++;
                }
            }
            return count;
        }

        private void MarkCoveredBy(PlannedTower tower, bool[] covered)
        {
            MarkCoveredBy(tower.Dir, tower.Cover, covered);
        }

        /// <summary>
        /// Marks every unmarked consumer whose chord to dir is at most cover.
        /// </summary>
        private void MarkCoveredBy(Vector3 dir, float cover, bool[] covered)
        {
            float sqrRadius = cover * cover;
            for (int i = 0; i < _uncoveredDirs.Count; i++)
            {
                if (!covered[i] && SqrChord(dir, _uncoveredDirs[i]) <= sqrRadius)
                {
                    covered[i] = true;
                }
            }
        }

        /// <summary>
        /// Counts coverage from the final plan alone, after foundation skips; coverage from ghost
        /// nodes is not included.
        /// </summary>
        private int CountPlannedCoverage()
        {
            bool[] covered = new bool[_uncoveredDirs.Count];
            foreach (PlannedTower tower in _plan)
            {
                MarkCoveredBy(tower, covered);
            }
            int count = 0;
            for (int i = 0; i < covered.Length; i++)
            {
                if (covered[i])
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Estimate only, assuming a straight path. Example: a 50 m chord with connect 20 gives a
        /// step of 18.8, ceil(2.66) = 3 segments, so 2 intermediate towers.
        /// </summary>
        private int EstimateLinkTowers(PlannedTower tower, ConnNode grid)
        {
            float dist = Chord(tower.Dir, grid.Dir);
            float maxConnect = Mathf.Max(tower.Connect, grid.Connect);
            if (dist <= maxConnect)
            {
                return 0;
            }
            // If the connect distance minus ChainSafety falls below MinStep, the step is clamped
            // to 1 m.
            float step = Mathf.Max(MinStep, maxConnect - ChainSafety);
            return Mathf.Max(0, Mathf.CeilToInt(dist / step) - 1);
        }

        /// <summary>
        /// Returns -1 with float.MaxValue when _connected is empty.
        /// </summary>
        private int FindNearestConnected(Vector3 dir, out float distance)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < _connected.Count; i++)
            {
                float d = Chord(dir, _connected[i].Dir);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            distance = bestDist;
            return best;
        }

        // ===================================================================
        // 路径规划：逐步朝目标放塔，放不下时缩短步长并横向试探。
        // ===================================================================

        private bool TryPlanChain(ConnNode start, ConnNode target, out List<PlannedTower> chain)
        {
            chain = null;

            // Already within reach: an empty chain counts as success, and callers add no towers.
            if (Chord(start.Dir, target.Dir) <= Mathf.Max(start.Connect, target.Connect) - 0.05f)
            {
                chain = new List<PlannedTower>();
                return true;
            }

            List<PlannedTower> best = null;
            // Each start type is tried, and the chain with fewer towers wins. On a tie the earlier
            // one, the primary, is kept.
            foreach (int startType in StartTypes())
            {
                List<PlannedTower> candidate;
                if (TryPlanChainFrom(startType, start, target, out candidate))
                {
                    if (best == null || candidate.Count < best.Count)
                    {
                        best = candidate;
                    }
                }
            }
            if (best == null)
            {
                return false;
            }
            chain = best;
            return true;
        }

        private IEnumerable<int> StartTypes()
        {
            yield return _primaryId;
            if (_alternate && _secondaryId != _primaryId)
            {
                yield return _secondaryId;
            }
        }

        /// <summary>
        /// Even indices use the start type and odd indices the other kind. Starting with Tesla, the
        /// chain runs Tesla, Wireless, Tesla, and so on.
        /// </summary>
        private int NextTowerType(int startType, int index)
        {
            if (!_alternate)
            {
                return _primaryId;
            }
            if ((index & 1) == 0)
            {
                return startType;
            }
            return startType == TeslaId ? WirelessId : TeslaId;
        }

        /// <summary>
        /// Greedy walk toward the target with no backtracking. Each step tries shorter steps and
        /// lateral offsets, and the walk fails as soon as one step finds no position.
        /// </summary>
        private bool TryPlanChainFrom(int startType, ConnNode start, ConnNode target, out List<PlannedTower> chain)
        {
            chain = null;
            List<PlannedTower> towers = new List<PlannedTower>();
            Vector3 currentDir = start.Dir;
            float currentConnect = start.Connect;

            // Caps the walk at 512 towers so it always ends.
            for (int safety = 0; safety < 512; safety++)
            {
                if (Chord(currentDir, target.Dir) <= Mathf.Max(currentConnect, target.Connect) - 0.05f)
                {
                    chain = towers;
                    return true;
                }

                int protoId = NextTowerType(startType, towers.Count);
                // A link holds when the chord is within the larger connect distance of the two
                // nodes, so the step may use whichever of the current node or the next tower
                // reaches farther.
                float stepConnect = Mathf.Max(currentConnect, TowerConnect(protoId));
                float stepLimit = stepConnect - ChainSafety;
                if (stepLimit < MinStep)
                {
                    break;
                }

                bool accepted = false;
                for (int f = 0; f < StepFactors.Length; f++)
                {
                    Vector3 desired = StepTowards(currentDir, target.Dir, stepLimit * StepFactors[f]);
                    PlannedTower tower;
                    // The snapped and shifted point must still lie within stepConnect - 0.15 of
                    // the previous node. Passing towers keeps this chain's own towers apart,
                    // because they enter the hash only after the whole chain succeeds.
                    if (TryPlaceTower(desired, protoId, true, currentDir,
                        stepConnect - 0.15f, 2f, ChainLateralAngles, towers, out tower))
                    {
                        towers.Add(tower);
                        currentDir = tower.Dir;
                        currentConnect = tower.Connect;
                        accepted = true;
                        break;
                    }
                }
                if (!accepted)
                {
                    break;
                }
            }

            chain = null;
            return false;
        }

        /// <summary>
        /// Tries the desired point, then each lateral rotation. The first candidate that snaps,
        /// passes the from-distance and local spacing checks, and does not collide is returned with
        /// its prototype's connect and cover.
        /// </summary>
        private bool TryPlaceTower(Vector3 desiredDir, int protoId, bool hasFrom, Vector3 fromDir,
            float maxFromDistance, float lateral, float[] lateralAngles, List<PlannedTower> local, out PlannedTower tower)
        {
            tower = null;
            for (int i = 0; i < lateralAngles.Length; i++)
            {
                Vector3 candidate = i == 0 ? desiredDir : RotateOnTangent(desiredDir, lateralAngles[i], lateral);
                Vector3 placed;
                if (!TryPlaceAt(candidate, protoId, out placed))
                {
                    continue;
                }
                if (hasFrom && Chord(fromDir, placed) > maxFromDistance)
                {
                    continue;
                }
                if (local != null)
                {
                    bool tooClose = false;
                    for (int j = 0; j < local.Count; j++)
                    {
                        if (Chord(local[j].Dir, placed) < MinTowerSpacing)
                        {
                            tooClose = true;
                            break;
                        }
                    }
                    if (tooClose)
                    {
                        continue;
                    }
                }
                tower = new PlannedTower
                {
                    ProtoId = protoId,
                    Dir = placed,
                    Connect = TowerConnect(protoId),
                    Cover = TowerCover(protoId)
                };
                return true;
            }
            return false;
        }

        // 采用吸附点作为真实位置；水面/熔岩上只有能自动铺地基时才可放置。
        private bool TryPlaceAt(Vector3 desiredDir, int protoId, out Vector3 dir)
        {
            dir = desiredDir;
            // Snaps to the planet's build grid; a near-zero result means no valid snap point.
            Vector3 snapped = _planet.aux.Snap(desiredDir * _radius, false);
            if (snapped.sqrMagnitude < 0.5f)
            {
                return false;
            }
            dir = snapped.normalized;
            Vector3 position = dir * _radius;
            // Underwater spots are allowed only when auto foundation is on and the player
            // currently holds enough foundation items and sand.
            bool needsFoundation = IsUnderwater(position);
            if (needsFoundation && !(_autoFoundation && CanAffordFoundation()))
            {
                return false;
            }
            // Spacing is checked against existing nodes, ghost nodes and already planned towers
            // alike.
            if (_powerPoints.AnyWithin(position, MinTowerSpacing))
            {
                return false;
            }
            Quaternion rotation = Maths.SphericalRotation(position, 0f);
            // 塔的碰撞盒内不能已有建筑、矿脉、植被等物体。
            if (CollidesWithBuilding(position, rotation, protoId))
            {
                return false;
            }
            return true;
        }

        // 用塔自己的建造碰撞盒在目标位置做重叠检测。
        private bool CollidesWithBuilding(Vector3 position, Quaternion rotation, int protoId)
        {
            // Without physics there is no collision check, and every spot counts as clear.
            if (_planet.physics == null)
            {
                return false;
            }
            ItemProto item = LDB.items.Select(protoId);
            if (item == null || item.prefabDesc == null)
            {
                return false;
            }
            ColliderData collider = item.prefabDesc.buildCollider;
            Vector3 center = position + rotation * collider.pos;
            Quaternion localRotation = rotation * collider.q;
            Vector3 extent = collider.ext;
            // Fills in default extents when the prefab collider is near zero on an axis.
            if (extent.x < 0.1f) extent.x = 1f;
            if (extent.y < 0.1f) extent.y = 1.2f;
            if (extent.z < 0.1f) extent.z = 1f;
            // 水平方向加一点余量。
            extent.x += 0.12f;
            extent.z += 0.12f;

            NearColliderLogic logic = _planet.physics.nearColliderLogic;
            if (logic != null)
            {
                // Activates the planet's colliders near the point and syncs transforms, so the
                // overlap query sees current objects.
                logic.ActiveCollidersInArea(position, 5f);
                Physics.SyncTransforms();
            }
            int hit = Physics.OverlapBoxNonAlloc(center, extent, TmpColliders,
                localRotation, BuildCollisionMask, QueryTriggerInteraction.Collide);
            // Hits are judged in order: layer 17 always blocks, layer 11 never blocks, and a known
            // collider of any non-Entity type blocks. Layer 18 preview models are ignored, a known
            // collider flagged for build blocks, and anything else is ignored.
            for (int i = 0; i < hit; i++)
            {
                Collider hitCollider = TmpColliders[i];
                if (hitCollider == null)
                {
                    continue;
                }
                if (hitCollider.gameObject.layer == 17)
                {
                    return true;
                }
                if (hitCollider.gameObject.layer == 11)
                {
                    continue;
                }
                ColliderData data = default(ColliderData);
                bool known = _planet.physics.GetColliderData(hitCollider, ref data);
                if (known && data.objType != EObjectType.Entity)
                {
                    return true; // 实体建筑、矿脉、植被等
                }
                if (hitCollider.gameObject.layer == 18 && hitCollider.GetComponent<BuildPreviewModel>() != null)
                {
                    continue; // 建造预览投影
                }
                if (known && data.isForBuild)
                {
                    return true;
                }
            }
            return false;
        }

        private void AddPlanTower(PlannedTower tower)
        {
            _plan.Add(tower);
            // The hash id is kept on the tower so RemovePlanTower can release its spacing
            // reservation.
            tower.HashId = _powerPoints.Add(tower.Dir * _radius);
        }

        private void RemovePlanTower(PlannedTower tower)
        {
            _plan.Remove(tower);
            // The id is reset to -1 so a second removal does not touch the hash again.
            if (tower.HashId >= 0)
            {
                _powerPoints.Remove(tower.HashId);
                tower.HashId = -1;
            }
        }

        // ==================== 自动铺地基 ====================

        private bool IsUnderwater(Vector3 position)
        {
            if (!_hasWater)
            {
                return false;
            }
            float height = _planet.data.QueryHeight(position);
            // A 0.25 m margin above the water level also counts shoreline spots as submerged.
            return height < _waterLevel + 0.25f;
        }

        private bool CanAffordFoundation()
        {
            if (_player == null)
            {
                return false;
            }
            // Counts item 1131, the item the foundation warning names, across the package and the
            // hand, and requires at least a full 3×3 patch.
            int groundCount = _player.package.GetItemCount(1131) + (_player.inhandItemId == 1131 ? _player.inhandItemCount : 0);
            return groundCount >= FoundationCells && (_player.sandCount > 0L || HasInfiniteSand());
        }

        private static bool HasInfiniteSand()
        {
            // Unlimited sand needs sandbox tools plus history feature key 1100001.
            return GameMain.sandboxToolsEnabled && GameMain.data?.history != null
                && GameMain.data.history.HasFeatureKey(1100001);
        }

        // 为水面/熔岩上的每座规划塔铺地基；铺不成的塔从规划中移除。
        private void PaveFoundations()
        {
            // Counts submerged towers for the log line only.
            int submerged = 0;
            for (int i = 0; i < _plan.Count; i++)
            {
                PlannedTower tower = _plan[i];
                Vector3 position = tower.Dir * _radius;
                if (!IsUnderwater(position))
                {
                    continue;
                }
                submerged++;
                FoundationOutcome outcome;
                // Any exception while paving is logged and treated as a failure, so one bad spot
                // does not stop the rest.
                try
                {
                    int itemsUsed;
                    int sandUsed;
                    outcome = TryPaveFoundation(position, out itemsUsed, out sandUsed);
                    if (outcome == FoundationOutcome.Paved)
                    {
                        _foundationPaved++;
                        _foundationItemsUsed += itemsUsed;
                        _foundationSandUsed += sandUsed;
                    }
                }
                catch (Exception e)
                {
                    AutoConnectPowerPlugin.Log?.LogWarning("铺地基失败：" + e);
                    outcome = FoundationOutcome.Failed;
                }
                // Towers with Already outcome stay in the plan and are not counted as paved.
                if (outcome == FoundationOutcome.Failed)
                {
                    tower.Skip = true;
                    _foundationSkipped++;
                }
            }
            if (_foundationSkipped > 0)
            {
                // Skipped towers are removed backwards after the pass, so indices stay valid
                // during the loop above.
                for (int i = _plan.Count - 1; i >= 0; i--)
                {
                    if (_plan[i].Skip)
                    {
                        _plan.RemoveAt(i);
                    }
                }
            }
            if (_foundationPaved > 0 || _foundationSkipped > 0)
            {
                AutoConnectPowerPlugin.Log?.LogInfo(string.Format(
                    "自动地基：水面/熔岩塔 {0}，成功 {1}，跳过 {2}",
                    submerged, _foundationPaved, _foundationSkipped));
            }
            _factory.BeginFlattenTerrain();
        }

        /// <summary>
        /// Returns Failed, Already or Paved. Items and sand are consumed only on Paved, and only
        /// after the terrain has been flattened and marked.
        /// </summary>
        private FoundationOutcome TryPaveFoundation(Vector3 position, out int itemsUsed, out int sandUsed)
        {
            itemsUsed = 0;
            sandUsed = 0;
            PlatformSystem platformSystem = _factory.platformSystem;
            if (platformSystem == null)
            {
                return FoundationOutcome.Failed;
            }
            platformSystem.EnsureReformData();

            Vector3 local = default(Vector3);
            // Fills the shared point and index buffers for a 3×3 patch around the position and
            // sets local; the return value is how many entries are valid.
            int pointCount = _planet.aux.ReformSnap(position, 0, FoundationSize, FoundationBrushType,
                0, _foundationPoints, _foundationIndices, platformSystem, ref local);
            // With no snap points, the spot counts as Already only if its existing reform cell is
            // terrain reformed.
            if (pointCount <= 0)
            {
                int existing = platformSystem.GetReformIndexForPosition(position);
                return existing >= 0 && platformSystem.IsTerrainReformed(platformSystem.GetReformType(existing))
                    ? FoundationOutcome.Already
                    : FoundationOutcome.Failed;
            }

            // Cells that are already foundation take no item.
            int newCells = 0;
            for (int i = 0; i < pointCount; i++)
            {
                int index = _foundationIndices[i];
                // A negative index or a reform type other than 1 counts as a cell still needing a
                // foundation item.
                if (index < 0 || platformSystem.GetReformType(index) != 1)
                {
                    newCells++;
                }
            }
            if (newCells == 0)
            {
                // 所有地块已是地基，无需再铺。
                return FoundationOutcome.Already;
            }

            // Checks items against newCells, which can be fewer than 9 when part of the patch is
            // already paved.
            if (_player.package.GetItemCount(1131) + (_player.inhandItemId == 1131 ? _player.inhandItemCount : 0) < newCells)
            {
                return FoundationOutcome.Failed;
            }
            int rawNeeded = 0;
            int reusable = 0;
            // Fills rawNeeded and reusable with the sand cost of flattening this patch.
            _factory.ComputeFlattenTerrainReform(_foundationPoints, local,
                FoundationBrushRadius, pointCount, ref rawNeeded, ref reusable, 3f, 1f);
            bool infinite = HasInfiniteSand();
            // 沙土按 rawNeeded - reusable 扣除。
            int sandNeeded = infinite ? 0 : rawNeeded - reusable;
            // A negative result means not enough sand, and the patch is left unpaved.
            long sandRemaining = _player.sandCount - sandNeeded;
            if (sandRemaining < 0)
            {
                _factory.BeginFlattenTerrain();
                return FoundationOutcome.Failed;
            }

            // Flattens with the same brush radius and size that the sand estimate used.
            _factory.FlattenTerrainReform(local, FoundationBrushRadius, FoundationSize, false, 3f);
            if (sandNeeded > 0)
            {
                _player.SetSandCount(sandRemaining);
            }
            // Marks every patch cell as reform type 1 with colour 0, writing only cells that
            // differ.
            for (int i = 0; i < pointCount; i++)
            {
                int index = _foundationIndices[i];
                if (index < 0)
                {
                    continue;
                }
                if (platformSystem.GetReformType(index) != 1)
                {
                    platformSystem.SetReformType(index, 1);
                }
                if (platformSystem.GetReformColor(index) != 0)
                {
                    platformSystem.SetReformColor(index, 0);
                }
            }
            if (platformSystem.reformDataBuffer != null)
            {
                try
                {
                    // Pushes the changed reform data to the GPU buffer so the paving shows at
                    // once.
                    platformSystem.reformDataBuffer.SetData(platformSystem.reformData);
                }
                catch (Exception) { /* 非渲染环境没有 GPU 缓冲 */ }
            }

            // Uses hand items first, then takes the rest from the package. Example: 9 new cells
            // with 4 in hand takes 4 from the hand and 5 from the package.
            int remaining = newCells;
            int inc = 0;
            if (_player.inhandItemId == 1131 && _player.inhandItemCount > 0)
            {
                int take = Mathf.Min(remaining, _player.inhandItemCount);
                _player.UseHandItems(take, out inc);
                remaining -= take;
            }
            if (remaining > 0)
            {
                int itemId = 1131;
                _player.package.TakeTailItems(ref itemId, ref remaining, ref inc, false);
            }
            // Reports newCells as items used and a non-negative sand amount for the summary.
            itemsUsed = newCells;
            sandUsed = Mathf.Max(0, sandNeeded);
            GameMain.history?.MarkItemBuilt(1131, newCells);
            return FoundationOutcome.Paved;
        }

        // ==================== 建造 ====================

        private void Build(PlacementMode placement, out int built, out int ghosts)
        {
            // Paves foundations first, so towers that could not be paved never become prebuilds.
            built = 0;
            ghosts = 0;
            if (_autoFoundation)
            {
                PaveFoundations();
            }
            bool direct = placement == PlacementMode.Direct;

            // 直接建造时整批放在一次批量建造中，结束后统一刷新地形、物理与音效。
            if (direct)
            {
                _factory.BeginFlattenTerrain();
                PlanetFactory.batchBuild = true;
            }
            try
            {
                foreach (PlannedTower tower in _plan)
                {
                    // In direct mode each tower tries to take its item. If none is available, it
                    // becomes a ghost with itemRequired 1, like in ghost mode.
                    bool took = false;
                    if (direct)
                    {
                        took = TakeTowerItem(tower.ProtoId);
                    }
                    int required = direct && took ? 0 : 1;
                    PrebuildData pb = MakePrebuild(tower, required);
                    // A non-positive id means the prebuild was not added, so the tower is not
                    // counted either way.
                    int id = _factory.AddPrebuildDataWithComponents(pb);
                    if (id <= 0)
                    {
                        continue;
                    }
                    if (direct && took)
                    {
                        // Turns the prebuild into a finished building at once, under the
                        // batch-build flag.
                        _factory.BuildFinally(_player, id, false, true);
                        built++;
                    }
                    else
                    {
                        ghosts++;
                    }
                }
            }
            finally
            {
                // The finally block resets the batch flag and refreshes terrain, physics, raycast
                // and audio state even if building throws.
                if (direct)
                {
                    PlanetFactory.batchBuild = false;
                    _factory.EndFlattenTerrain();
                    _planet.physics?.SetPlanetPhysicsColliderDirty();
                    _planet.physics?.raycastLogic?.NotifyBatchObjectRemove();
                    _planet.audio?.SetPlanetAudioDirty();
                }
            }
        }

        /// <summary>
        /// Hand items first, then one item from the package tail.
        /// </summary>
        private bool TakeTowerItem(int protoId)
        {
            if (_player.inhandItemId == protoId && _player.inhandItemCount > 0)
            {
                int inc;
                _player.UseHandItems(1, out inc);
                return true;
            }
            int itemId = protoId;
            int taken = 1;
            int packageInc = 0;
            _player.package.TakeTailItems(ref itemId, ref taken, ref packageInc, false);
            // Success only when exactly one item of the requested id was taken.
            return taken == 1 && itemId == protoId;
        }

        private PrebuildData MakePrebuild(PlannedTower tower, int itemRequired)
        {
            ItemProto item = LDB.items.Select(tower.ProtoId);
            Vector3 pos = tower.Dir * _radius;
            Quaternion rot = Maths.SphericalRotation(pos, 0f);
            // Prefers the prefab's model index, falls back to the item's ModelIndex, and uses 0
            // without an item.
            int model = item != null && item.prefabDesc != null && item.prefabDesc.modelIndex > 0
                        ? item.prefabDesc.modelIndex
                        : (item != null ? item.ModelIndex : 0);
            // Both pos and pos2, and both rot and rot2, are set to the same values, and the
            // rotation uses a zero yaw on the surface.
            return new PrebuildData
            {
                protoId = (short)tower.ProtoId,
                modelIndex = (short)model,
                pos = pos,
                pos2 = pos,
                rot = rot,
                rot2 = rot,
                isDestroyed = false,
                itemRequired = itemRequired,
                paramCount = 0
            };
        }

        /// <summary>
        /// Counts distinct positive network ids among live real nodes; ghost prebuilds do not
        /// appear in this pool.
        /// </summary>
        private int CountNetworks()
        {
            HashSet<int> networks = new HashSet<int>();
            PowerNodeComponent[] nodePool = _power.nodePool;
            if (nodePool != null)
            {
                for (int i = 1; i < _power.nodeCursor; i++)
                {
                    if (nodePool[i].id == i && nodePool[i].networkId > 0)
                    {
                        networks.Add(nodePool[i].networkId);
                    }
                }
            }
            return networks.Count;
        }

        /// <summary>
        /// Counts live consumers whose networkId is still 0 in the real pool.
        /// </summary>
        private int CountUncoveredConsumers()
        {
            int count = 0;
            PowerConsumerComponent[] consumerPool = _power.consumerPool;
            if (consumerPool != null)
            {
                for (int i = 1; i < _power.consumerCursor; i++)
                {
                    if (consumerPool[i].id == i && consumerPool[i].networkId == 0)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        // ==================== 数学工具（全部使用方向向量） ====================

        private Vector3 RotateOnTangent(Vector3 dir, float angleDegrees, float distance)
        {
            // Builds a tangent frame from world up, or world right near the poles, so the lateral
            // angles are measured against a world-fixed axis rather than the step direction.
            float a = angleDegrees * Mathf.Deg2Rad;
            Vector3 n = dir.normalized;
            Vector3 tA = Vector3.Cross(n, Vector3.up);
            if (tA.sqrMagnitude < 0.0001f)
            {
                tA = Vector3.Cross(n, Vector3.right);
            }
            tA.Normalize();
            Vector3 tB = Vector3.Cross(n, tA).normalized;
            // The metre distance is divided by the radius to give a unit-sphere offset before
            // renormalizing.
            Vector3 offset = (tA * Mathf.Cos(a) + tB * Mathf.Sin(a)) * (distance / _radius);
            return (n + offset).normalized;
        }

        private Vector3 StepTowards(Vector3 fromDir, Vector3 toDir, float chordDistance)
        {
            float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(fromDir, toDir), -1f, 1f));
            // When the two directions coincide, the target itself is returned to avoid dividing by
            // zero.
            if (angle < 0.00001f)
            {
                return toDir;
            }
            float halfChord = Mathf.Clamp(chordDistance / (2f * _radius), 0f, 1f);
            float t = Mathf.Clamp01(2f * Mathf.Asin(halfChord) / angle);
            return Vector3.Slerp(fromDir, toDir, t).normalized;
        }

        private float Chord(Vector3 a, Vector3 b)
        {
            return Mathf.Sqrt(SqrChord(a, b));
        }

        private float SqrChord(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            float dz = a.z - b.z;
            return (dx * dx + dy * dy + dz * dz) * _radius * _radius;
        }

        // 按固定格子尺寸分桶的空间哈希，查询只看 3×3×3 的相邻格子。
        private sealed class PointHash
        {
            private readonly float _cellSize;
            /// <summary>
            /// Each bucket holds ids of points whose floored cell coordinates match its key.
            /// </summary>
            private readonly Dictionary<(int X, int Y, int Z), List<int>> _buckets
                = new Dictionary<(int X, int Y, int Z), List<int>>();
            /// <summary>
            /// Ids are indices into these parallel lists and are never reused; removal only clears
            /// the active flag.
            /// </summary>
            private readonly List<Vector3> _points = new List<Vector3>();
            private readonly List<bool> _active = new List<bool>();

            public PointHash(float cellSize)
            {
                _cellSize = cellSize;
            }

            public int Add(Vector3 point)
            {
                var key = Key(point);
                List<int> bucket;
                if (!_buckets.TryGetValue(key, out bucket))
                {
                    bucket = new List<int>(4);
                    _buckets[key] = bucket;
                }
                int id = _points.Count;
                _points.Add(point);
                _active.Add(true);
                bucket.Add(id);
                return id;
            }

            /// <summary>
            /// Soft delete: the point stays in its bucket but is ignored by AnyWithin.
            /// </summary>
            public void Remove(int id)
            {
                if (id >= 0 && id < _active.Count)
                {
                    _active[id] = false;
                }
            }

            /// <summary>
            /// Searching the 27 neighbouring cells finds every point within radius as long as
            /// radius is at most the cell size, which holds for 3.6 m with 8 m cells. The distance
            /// test is strictly less than radius.
            /// </summary>
            public bool AnyWithin(Vector3 point, float radius)
            {
                float r2 = radius * radius;
                var key = Key(point);
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<int> bucket;
                    if (!_buckets.TryGetValue((key.X + dx, key.Y + dy, key.Z + dz), out bucket))
                    {
                        continue;
                    }
                    for (int i = 0; i < bucket.Count; i++)
                    {
                        int id = bucket[i];
                        if (_active[id] && (_points[id] - point).sqrMagnitude < r2)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// FloorToInt keeps negative coordinates in the correct cell; plain truncation would
            /// put both -0.5 and 0.5 into cell 0.
            /// </summary>
            private (int X, int Y, int Z) Key(Vector3 point)
            {
                return (Mathf.FloorToInt(point.x / _cellSize),
                        Mathf.FloorToInt(point.y / _cellSize),
                        Mathf.FloorToInt(point.z / _cellSize));
            }
        }
    }
}
