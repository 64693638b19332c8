using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoConnectPower;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets a game folder of its own and the console captured; the plug-in is started as the
/// loader starts it and worlds are made through the game stand-in's own calls.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected const string CfgPath = "BepInEx/config/Talbeza.dsp.AutoConnectPower.cfg";
    // Ground 3 m under the water level, as a lake's.
    protected const float LakeBed = 197f;

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "acp-" + Guid.NewGuid().ToString("N"));
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new StringWriter();
    private int _firstNewEntity;

    protected GameObject Host;
    protected PlanetData Planet;
    protected Player Player;

    protected WorldTest()
    {
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_output);
        Application.isFocused = true;
        VFInput.onGUI = false;
        VFInput.inputing = false;
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            Input.Release(key);
        }
        Input.NextFrame();
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }

    protected string Output => _output.ToString();

    protected List<string> Tips => Output.Split('\n').Where(l => l.StartsWith("[Tip] ")).ToList();

    protected string Tip => Tips.LastOrDefault();

    /// <summary>
    /// Writes the given settings ("Key = value") into the cfg file, then starts the plug-in.
    /// </summary>
    protected void StartPlugin(params string[] settings)
    {
        if (settings.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, "[General]\n" + string.Join("\n", settings) + "\n");
        }
        Host = new GameObject("BepInEx_Manager");
        Host.AddComponent<AutoConnectPowerPlugin>();
    }

    protected void NewWorld(EPlanetType type = EPlanetType.Desert, params int[] unlocked)
    {
        Planet = new PlanetData(200f, type);
        GameData data = new GameData();
        foreach (int item in unlocked.Length > 0 ? unlocked : new[] { 2201, 2202 })
        {
            data.history.UnlockItem(item);
        }
        Player = new Player();
        GameMain.StartGame(data, Player, Planet);
    }

    protected static Vector3 At(float latitude, float longitude)
    {
        float lat = latitude * Mathf.Deg2Rad;
        float lon = longitude * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon));
    }

    /// <summary>
    /// A grid on the equator: a wind turbine, a Tesla tower 7 m east and a machine beside it.
    /// </summary>
    protected void Grid(float longitude)
    {
        Planet.factory.Build(2203, At(0f, longitude));
        Planet.factory.Build(2201, At(0f, longitude + 2f));
        Planet.factory.Build(2303, At(1.5f, longitude + 2f));
    }

    /// <summary>
    /// A ghost that needs its item, standing where the build grid puts it.
    /// </summary>
    protected void AddGhost(int protoId, Vector3 dir)
    {
        Vector3 pos = dir * 200.2f;
        Planet.factory.AddPrebuildDataWithComponents(new PrebuildData { protoId = (short)protoId, pos = pos, rot = Maths.SphericalRotation(pos, 0f), itemRequired = 1 });
    }

    /// <summary>
    /// The example's world: two grids some 60 m apart, and a machine far from both when asked.
    /// </summary>
    protected void TwoGrids(EPlanetType type = EPlanetType.Desert, bool farMachine = false)
    {
        NewWorld(type);
        Grid(0f);
        Grid(17f);
        if (farMachine)
        {
            Planet.factory.Build(2303, At(20f, 10f));
        }
    }

    /// <summary>
    /// Presses the keys in one frame, runs Update and lets them go.
    /// </summary>
    protected void Press(params KeyCode[] keys)
    {
        _firstNewEntity = Planet?.factory.entityCursor ?? 1;
        keys = keys.Length > 0 ? keys : new[] { KeyCode.LeftAlt, KeyCode.C };
        foreach (KeyCode key in keys)
        {
            Input.Press(key);
        }
        Host.SendMessage("Update");
        Input.NextFrame();
        foreach (KeyCode key in keys)
        {
            Input.Release(key);
        }
    }

    protected List<PrebuildData> Ghosts()
    {
        return Planet.factory.prebuildPool.Take(Planet.factory.prebuildCursor).Where((p, i) => i > 0 && p.id == i).ToList();
    }

    protected List<EntityData> BuiltTowers()
    {
        return Planet.factory.entityPool.Skip(_firstNewEntity).Take(Planet.factory.entityCursor - _firstNewEntity).ToList();
    }

    protected void BuildGhosts()
    {
        foreach (PrebuildData ghost in Ghosts())
        {
            Planet.factory.BuildFinally(Player, ghost.id);
        }
    }

    protected int Networks()
    {
        PowerSystem power = Planet.factory.powerSystem;
        return power.nodePool.Skip(1).Take(power.nodeCursor - 1).Select(n => n.networkId).Distinct().Count();
    }

    protected int Unpowered()
    {
        PowerSystem power = Planet.factory.powerSystem;
        return power.consumerPool.Skip(1).Take(power.consumerCursor - 1).Count(c => c.networkId == 0);
    }

    /// <summary>
    /// An ocean planet with the example's grids and a lake 20 m across each way between them.
    /// </summary>
    protected void LakeWorld(int foundation = 30, long sand = 5000)
    {
        TwoGrids(EPlanetType.Ocean);
        Planet.data.SetGround(At(0f, 9.5f), 20f, LakeBed);
        Player.package.AddItem(1131, foundation);
        Player.SetSandCount(sand);
    }

    protected bool InLake(Vector3 pos)
    {
        return (pos.normalized - At(0f, 9.5f)).magnitude * Planet.data.surfaceHeight <= 20f;
    }

    protected int FoundationCells()
    {
        PlatformSystem platform = Planet.factory.platformSystem;
        platform.EnsureReformData();
        return Enumerable.Range(0, platform.reformData.Length).Count(i => platform.GetReformType(i) == 1);
    }
}
