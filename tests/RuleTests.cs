/*
 * Checks one rule of the plug-in per case: the conditions under which the hotkey does nothing, how
 * a failed run is reported, linking a grid made only of ghosts, which towers each mode may use,
 * how foundation items and sand are counted and taken, and which colliders block a link. Each test
 * starts the plug-in, builds a small world through WorldTest, presses the hotkey and checks the
 * tip, the ghosts, the paved cells and the items left over. Some tests also switch the game's
 * static state (focus, UI, typing, sandbox, feature keys) before pressing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules the jobs rest on, each case a branch of its own.
/// </summary>
public class RuleTests : WorldTest
{
    [Theory]
    [InlineData("modifier missing")]
    [InlineData("hotkey None")]
    [InlineData("unfocused")]
    [InlineData("UI on")]
    [InlineData("typing")]
    [InlineData("no planet")]
    public void Hotkey_DoesNothing(string when)
    {
        StartPlugin(when == "hotkey None" ? "Hotkey = None" : "Hotkey = C + LeftAlt");
        TwoGrids();
        // Every case sets all four of these switches, so no case inherits a value left by an
        // earlier one.
        Application.isFocused = when != "unfocused";
        VFInput.onGUI = when == "UI on";
        VFInput.inputing = when == "typing";
        GameMain.localPlanet = when == "no planet" ? null : Planet;
        if (when == "modifier missing")
        {
            // Presses C without LeftAlt, so the shortcut's modifier is missing.
            Press(KeyCode.C);
        }
        else
        {
            Press();
        }

        Assert.Empty(Tips);
        Assert.Empty(Ghosts());
    }

    [Fact]
    public void Hotkey_FailedRunIsLoggedAndShown()
    {
        StartPlugin();
        TwoGrids();
        // Nulling the entity pool makes the run throw. The exception type goes to the error log,
        // and the tip only points the player to the BepInEx log.
        Planet.factory.entityPool = null;
        Press();

        Assert.Contains("[Error  :AutoConnectPower] 自动连接电网失败：System.NullReferenceException", Output);
        Assert.Equal("[Tip] 自动连接电网失败，请查看 BepInEx 日志", Tip);
    }

    [Fact]
    public void ConnectGrids_LinksAGridOfGhostsToo()
    {
        StartPlugin();
        NewWorld();
        Grid(0f);
        // A ghost tower and a ghost machine 1.5 apart form a grid made only of ghosts. The tip
        // counts it as one, and once built it joins the real grid and powers its machine.
        AddGhost(2201, At(0f, 20f));
        AddGhost(2303, At(1.5f, 20f));
        Press();

        Assert.Contains("虚影电网 1 个", Tip);
        BuildGhosts();
        Assert.Equal(1, Networks());
        Assert.Equal(0, Unpowered());
    }

    [Theory]
    [InlineData("Alternate", new[] { 2201, 2202 }, false, new[] { 2201, 2202 })]
    [InlineData("TeslaOnly", new[] { 2202 }, false, new[] { 2202 })]
    [InlineData("Alternate", new[] { 2201 }, false, new[] { 2201 })]
    [InlineData("Alternate", new[] { 2203 }, true, new[] { 2201, 2202 })]
    public void TowerMode_UsesTheTowersThatAreUnlocked(string mode, int[] unlocked, bool sandbox, int[] placed)
    {
        StartPlugin("TowerMode = " + mode);
        NewWorld(EPlanetType.Desert, unlocked);
        Grid(0f);
        Grid(17f);
        Planet.factory.Build(2303, At(20f, 10f));
        GameMain.sandboxToolsEnabled = sandbox;
        Press();

        // Compares the distinct ghost protoIds in order. The last case unlocks only 2203, yet with
        // sandbox tools on it still places both 2201 and 2202.
        Assert.Equal(placed, Ghosts().Select(g => (int)g.protoId).Distinct().OrderBy(p => p));
    }

    [Fact]
    public void Foundation_TowersBeyondTheItemsAreSkippedAndTakeNothing()
    {
        StartPlugin("TowerMode = TeslaOnly");
        LakeWorld(foundation: 9);
        Press();

        // Nine items pave exactly one tower's 9 cells. The next lake tower is skipped and named in
        // the tip, and it takes nothing.
        Assert.Equal(9, FoundationCells());
        Assert.Equal(0, Player.package.GetItemCount(1131));
        Assert.Single(Ghosts(), g => InLake(g.pos));
        Assert.Contains("铺地基 1 处", Tip);
        Assert.Contains("1 座水面/熔岩塔因地基不足跳过", Tip);
    }

    [Fact]
    public void Foundation_TooLittleSandSkipsTheTowersAndTakesNothing()
    {
        StartPlugin();
        LakeWorld(sand: 1);
        Press();

        // With 1 sand, nothing is paved: the 30 items and the 1 sand stay, and no ghost enters the
        // lake.
        Assert.Equal(0, FoundationCells());
        Assert.Equal(30, Player.package.GetItemCount(1131));
        Assert.Equal(1, Player.sandCount);
        Assert.DoesNotContain(Ghosts(), g => InLake(g.pos));
        Assert.Contains("座水面/熔岩塔因地基不足跳过", Tip);
    }

    [Fact]
    public void Foundation_TakesFromTheHandFirst()
    {
        StartPlugin();
        LakeWorld();
        Player.inhandItemId = 1131;
        Player.inhandItemCount = 5;
        Press();

        // The 9 cells take all 5 items in the hand first and then 4 from the package, so 30 - 4 =
        // 26 are left.
        Assert.Equal(1, Ghosts().Count(g => InLake(g.pos)));
        Assert.Equal(0, Player.inhandItemCount);
        Assert.Equal(26, Player.package.GetItemCount(1131));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Foundation_CellsAlreadyPavedTakeNothing(bool wholeLake)
    {
        StartPlugin();
        LakeWorld();
        Press();
        List<Vector3> spots = Ghosts().Where(g => InLake(g.pos)).Select(g => g.pos).ToList();
        // The first run finds the lake spots. The lake is then rebuilt, and before the second run
        // either the whole lake or only the cells under those spots are marked with reform type 1.
        LakeWorld();
        PlatformSystem platform = Planet.factory.platformSystem;
        for (float lon = 3f; lon <= 16f && wholeLake; lon += 0.1f)
        {
            for (float lat = -6f; lat <= 6f; lat += 0.1f)
            {
                platform.SetReformType(platform.GetReformIndexForPosition(At(lat, lon)), 1);
            }
        }
        spots.ForEach(spot => platform.SetReformType(platform.GetReformIndexForPosition(spot), 1));
        Press();

        Assert.NotEmpty(spots);
        Assert.Equal(spots, Ghosts().Where(g => InLake(g.pos)).Select(g => g.pos));
        // The same spots are chosen, and an already marked cell takes no item. With only the cell
        // under each tower marked, each spot still takes 8 of its 9 cells; for example, 2 spots
        // leave 30 - 16 = 14.
        Assert.Equal(wholeLake ? 30 : 30 - 8 * spots.Count, Player.package.GetItemCount(1131));
    }

    [Fact]
    public void Foundation_InfiniteSandInSandboxTakesNoSand()
    {
        StartPlugin();
        LakeWorld();
        GameMain.sandboxToolsEnabled = true;
        GameMain.data.history.SetFeatureKey(1100001);
        Press();

        // With sandbox tools and that feature key set, the 9 cells take 9 items (30 - 9 = 21) and
        // no sand, and the tip reports sand 0.
        Assert.Equal(21, Player.package.GetItemCount(1131));
        Assert.Equal(5000, Player.sandCount);
        Assert.Contains("铺地基 1 处（地基 9，沙土 0）", Tip);
    }

    [Theory]
    [InlineData(false, 30, 0)]
    [InlineData(true, 0, 0)]
    [InlineData(true, 5, 10)]
    public void Foundation_OffOrWithoutItemsKeepsTowersOutOfTheLake(bool autoFoundation, int foundation, int teslaInHand)
    {
        // The cases are: paving off with 30 items; paving on with no items; paving on with 5
        // items, fewer than one tower's 9 cells, and 10 towers in the hand. In each case no ghost
        // enters the lake, no cell is paved, the items stay and the tip mentions no skip.
        StartPlugin("AutoFoundation = " + autoFoundation);
        LakeWorld(foundation);
        Player.inhandItemId = 2201;
        Player.inhandItemCount = teslaInHand;
        Press();

        Assert.DoesNotContain(Ghosts(), g => InLake(g.pos));
        Assert.Equal(0, FoundationCells());
        Assert.Equal(foundation, Player.package.GetItemCount(1131));
        Assert.DoesNotContain("跳过", Tip);
    }

    [Theory]
    [InlineData(17, false, EObjectType.Entity, false, true)]
    [InlineData(18, true, EObjectType.Vein, false, true)]
    [InlineData(11, true, EObjectType.Vein, false, false)]
    [InlineData(18, true, EObjectType.Entity, true, false)]
    public void Obstacles_WallAroundAGridBlocksItsLinkOrNot(int layer, bool known, EObjectType type, bool preview, bool blocks)
    {
        StartPlugin();
        TwoGrids();
        Planet.factory.Build(2201, At(0f, -3f));
        Vector3 center = At(0f, 18f);
        // The wall around the second grid blocks its link as a layer 17 entity or a known layer 18
        // vein. A layer 11 collider, or a layer 18 one carrying a BuildPreviewModel, lets the
        // chain through.
        ColliderData wall = new ColliderData { pos = center * 200f, q = Maths.SphericalRotation(center, 0f), ext = new Vector3(35f, 35f, 35f), objType = type, isForBuild = true };
        Collider collider = Planet.physics.AddCollider(wall, layer, known);
        if (preview)
        {
            collider.gameObject.AddComponent<BuildPreviewModel>();
        }
        Press();

        if (blocks)
        {
            Assert.Equal("[Tip] 未能连接：1 条线路、0 个设备被地形或建筑阻挡", Tip.TrimEnd());
            Assert.Empty(Ghosts());
        }
        else
        {
            Assert.NotEmpty(Ghosts());
        }
    }
}
