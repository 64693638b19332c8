/*
 * Runs each job of the plug-in end to end on WorldTest's small planets. Each test starts the
 * plug-in, sometimes with one cfg line set, and builds grids, machines, ghosts or a lake. It then
 * presses the hotkey and checks the tip text and the ghosts that were placed. Where a test calls
 * BuildGhosts, it goes on to count networks or unpowered machines, which shows that the ghosts
 * really join things once built. Tips are matched in full or in part, so any change to the
 * plug-in's wording has to be made here as well.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each job of the plug-in, started as the loader starts it and run by the hotkey.
/// </summary>
public class JobTests : WorldTest
{
    [Fact]
    public void Load_WritesEveryKeyAndReadsAnEditedValueAtTheNextStart()
    {
        StartPlugin();
        string cfg = File.ReadAllText(CfgPath);
        foreach (string line in new[] { "TowerMode = Alternate", "PlacementMode = Ghost", "AutoFoundation = true", "ShowResult = true", "Hotkey = C + LeftAlt" })
        {
            Assert.Contains(line, cfg);
        }
        Assert.Contains("AutoConnectPower v1.0.1 已加载，快捷键 C + LeftAlt。", Output);

        // The first start wrote every default. Rewriting the Hotkey line before the second start
        // checks that the file is read again when it is opened: the second load message names F8
        // and no longer C + LeftAlt.
        File.WriteAllText(CfgPath, cfg.Replace("Hotkey = C + LeftAlt", "Hotkey = F8"));
        StartPlugin();
        Assert.Contains("已加载，快捷键 F8。", Output);
    }

    [Fact]
    public void Hotkey_RunsOnceWhilePressedAndHeld()
    {
        StartPlugin();
        TwoGrids();
        Input.Press(KeyCode.LeftAlt);
        Input.Press(KeyCode.C);
        Host.SendMessage("Update");
        // The keys stay held across two Update calls. NextFrame clears the pressed set, so
        // GetKeyDown is true only in the first call, and exactly one run and one tip follow.
        Input.NextFrame();
        Host.SendMessage("Update");

        Assert.Single(Tips);
        Assert.NotEmpty(Ghosts());
    }

    [Fact]
    public void ConnectGrids_GhostChainLinksThemOnceBuilt()
    {
        StartPlugin();
        TwoGrids();
        Press();

        // The tip promises to merge the 2 grids. Only after BuildGhosts do they count as one
        // network.
        Assert.Contains("建成后合并 2 个电网", Tip);
        BuildGhosts();
        Assert.Equal(1, Networks());
    }

    [Fact]
    public void PowerMachines_FarMachineAndGhostMachineGetCoveredAndLinked()
    {
        StartPlugin();
        NewWorld();
        Grid(0f);
        // A real machine and a ghost machine sit on opposite sides of the grid, at latitude 20 and
        // -20. Both are off the grid, so the tip counts 2 devices to cover.
        Planet.factory.Build(2303, At(20f, 5f));
        AddGhost(2303, At(-20f, 5f));
        Press();

        Assert.Contains("覆盖 2 个设备", Tip);
        BuildGhosts();
        Assert.Equal(0, Unpowered());
        Assert.Equal(1, Networks());
    }

    [Fact]
    public void Direct_BuildsWhatTheHandAndInventoryHoldAndLeavesGhostsForTheRest()
    {
        StartPlugin("PlacementMode = Direct");
        TwoGrids(farMachine: true);
        // The package holds one 2202 and the hand one 2201. So two towers are built at once, the
        // third stays a ghost that still needs one item, and both sources end empty, as the tip's
        // 2 built and 1 ghost shows.
        Player.package.AddItem(2202, 1);
        Player.inhandItemId = 2201;
        Player.inhandItemCount = 1;
        Press();

        Assert.Equal(2, BuiltTowers().Count);
        Assert.Equal(1, Assert.Single(Ghosts()).itemRequired);
        Assert.Equal(0, Player.package.GetItemCount(2202));
        Assert.Equal(0, Player.inhandItemCount);
        Assert.Contains("自动连接电网：建成 2 座，虚影 1 座；电网 2→2，无供电设备 1→0", Tip);
    }

    [Fact]
    public void TowerMode_TeslaOnlyPlacesOnlyTeslaTowers()
    {
        StartPlugin("TowerMode = TeslaOnly");
        TwoGrids(farMachine: true);
        Press();

        // With the default unlocks, this mode leaves only protoId 2201 ghosts; RuleTests shows it
        // using 2202 when that is the only tower unlocked.
        Assert.True(Ghosts().Count > 1);
        Assert.All(Ghosts(), g => Assert.Equal(2201, g.protoId));
    }

    [Fact]
    public void Foundation_PavesUnderTowersInTheLake()
    {
        StartPlugin();
        LakeWorld();
        Press();

        // Each paved tower takes 9 foundation cells and 9 of the 30 items; for example, 2 paved
        // towers leave 30 - 18 = 12. The sand spent in the tip is read back as 5000 minus what
        // remains.
        int paved = Ghosts().Count(g => InLake(g.pos));
        Assert.True(paved > 0);
        Assert.Equal(9 * paved, FoundationCells());
        Assert.Equal(30 - 9 * paved, Player.package.GetItemCount(1131));
        Assert.Contains(string.Format("铺地基 {0} 处（地基 {1}，沙土 {2}）", paved, 9 * paved, 5000 - Player.sandCount), Tip);
        Assert.True(Player.sandCount < 5000);
        Assert.All(Ghosts(), g => Assert.True(Planet.data.QueryHeight(g.pos) >= 200.25f));
    }

    [Fact]
    public void Obstacles_ChainKeepsOffARowOfMachinesAndAwayFromOtherNodes()
    {
        StartPlugin("TowerMode = TeslaOnly");
        TwoGrids();
        // A real tower, a ghost tower and a row of machines (latitude -6 to 6 every 0.9, longitude
        // 7.4) stand in the chain's way.
        Planet.factory.Build(2201, At(0f, -3f));
        AddGhost(2201, At(6.2f, 2f));
        for (float latitude = -6f; latitude <= 6f; latitude += 0.9f)
        {
            Planet.factory.Build(2303, At(latitude, 7.4f));
        }
        Press();

        Collider[] hits = new Collider[8];
        // Real power nodes are pool slots 1 to nodeCursor - 1, turned into the positions of their
        // entities.
        Vector3[] nodes = Planet.factory.powerSystem.nodePool.Skip(1).Take(Planet.factory.powerSystem.nodeCursor - 1)
            .Select(n => Planet.factory.entityPool[n.entityId].pos).ToArray();
        foreach (PrebuildData ghost in Ghosts())
        {
            // Each ghost's box has half extents 0.5, 2.5, 0.5 and is raised 2.5 along the ghost's
            // own up. It must touch nothing on layer 18, and the ghost must stay at least 3.6 from
            // every real node and every other ghost.
            Vector3 box = ghost.pos + ghost.rot * new Vector3(0f, 2.5f, 0f);
            Assert.Equal(0, Physics.OverlapBoxNonAlloc(box, new Vector3(0.5f, 2.5f, 0.5f), hits, ghost.rot, 1 << 18, QueryTriggerInteraction.Collide));
            Assert.All(nodes.Concat(Ghosts().Where(g => g.id != ghost.id).Select(g => g.pos)),
                other => Assert.True((other - ghost.pos).magnitude >= 3.6f));
        }
        BuildGhosts();
        Assert.Equal(1, Networks());
        Assert.Equal(0, Unpowered());
    }

    [Theory]
    [InlineData("factory", "当前星球的电网尚未加载")]
    [InlineData("gas", "气体行星不需要连接电网")]
    [InlineData("aux", "当前星球的建造数据尚未加载")]
    [InlineData("locked", "尚未解锁电力感应塔或无线输电塔")]
    [InlineData("machine only", "本星球没有可用的电网，无法自动连接")]
    [InlineData("empty", "本星球没有需要连接的电力设备")]
    [InlineData("linked", "电网已全部连通，无需处理")]
    [InlineData("no generator", "电网已连通，但本星球没有发电机，无法供电")]
    [InlineData("walled machine", "未能连接：0 条线路、1 个设备被地形或建筑阻挡")]
    [InlineData("hidden", null)]
    public void StatusTips_TellWhyNothingWasPlaced(string world, string tip)
    {
        // Each world name sets up one reason to place nothing. "hidden" builds the same linked
        // grid as "linked" but with ShowResult off, so no tip appears at all.
        StartPlugin(world == "hidden" ? "ShowResult = false" : "ShowResult = true");
        NewWorld(world == "gas" ? EPlanetType.Gas : EPlanetType.Desert, world == "locked" ? new[] { 2203 } : new int[0]);
        if (world == "linked" || world == "hidden" || world == "walled machine")
        {
            Grid(0f);
        }
        if (world == "machine only" || world == "walled machine")
        {
            Planet.factory.Build(2303, At(30f, 0f));
            // A wall with half extents of 15 around the lone machine, on layer 17, blocks its only
            // link, which gives the "0 lines, 1 device" tip.
            ColliderData wall = new ColliderData { pos = At(30f, 0f) * 200f, q = Maths.SphericalRotation(At(30f, 0f), 0f), ext = new Vector3(15f, 15f, 15f) };
            Planet.physics.AddCollider(wall, 17, false);
        }
        if (world == "no generator")
        {
            Planet.factory.Build(2201, At(0f, 0f));
        }
        Planet.factoryLoaded = world != "factory";
        Planet.aux = world == "aux" ? null : Planet.aux;
        Press();

        // When nothing is shown, Tip is null and null is compared with null; TrimEnd drops any
        // trailing line break from a shown tip.
        Assert.Equal(tip == null ? null : "[Tip] " + tip, Tip?.TrimEnd());
        Assert.Empty(Ghosts());
    }
}
