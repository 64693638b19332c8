// The host's part: the loader creates the plug-in, the game loads a planet, the keyboard presses the keys given (default LeftAlt C).
using System;
using System.Collections.Generic;
using System.Linq;
using AutoConnectPower;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        // The loader: the plug-in on a GameObject; Awake writes BepInEx/config/*.cfg here.
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<AutoConnectPowerPlugin>();

        // The game: a planet of radius 200 with two grids some 60 m apart and a machine far off.
        PlanetData planet = new PlanetData(200f, EPlanetType.Desert);
        GameData data = new GameData();
        data.history.UnlockItem(2201);
        data.history.UnlockItem(2202);
        Player player = new Player();
        player.package.AddItem(2201, 3);
        player.package.AddItem(2202, 2);
        player.package.AddItem(1131, 30);
        player.SetSandCount(2000);
        GameMain.StartGame(data, player, planet);
        foreach (float longitude in new[] { 0f, 17f })
        {
            planet.factory.Build(2203, At(0f, longitude));
            planet.factory.Build(2201, At(0f, longitude + 2f));
            planet.factory.Build(2303, At(1.5f, longitude + 2f));
        }
        planet.factory.Build(2303, At(20f, 10f));
        int entitiesBefore = planet.factory.entityCursor;
        Console.WriteLine("Networks before: " + Networks(planet));

        // The keyboard: the keys go down in one frame, and the frame runs Update.
        List<KeyCode> keys = (args.Length > 0 ? args : new[] { "LeftAlt", "C" })
            .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToList();
        Console.WriteLine("Keys: " + string.Join(" + ", keys));
        keys.ForEach(Input.Press);
        manager.SendMessage("Update");
        Input.NextFrame();
        keys.ForEach(Input.Release);

        PlanetFactory factory = planet.factory;
        for (int i = 1; i < factory.prebuildCursor; i++)
        {
            if (factory.prebuildPool[i].id == i)
            {
                Console.WriteLine("Ghost tower " + factory.prebuildPool[i].protoId + " at " + factory.prebuildPool[i].pos);
            }
        }
        for (int i = entitiesBefore; i < factory.entityCursor; i++)
        {
            Console.WriteLine("Built tower " + factory.entityPool[i].protoId + " at " + factory.entityPool[i].pos);
        }
        Console.WriteLine("Inventory: Tesla tower (2201) " + player.package.GetItemCount(2201)
            + ", wireless power tower (2202) " + player.package.GetItemCount(2202)
            + ", foundation (1131) " + player.package.GetItemCount(1131) + ", sand " + player.sandCount);
        Console.WriteLine("Networks after: " + Networks(planet));
    }

    private static Vector3 At(float latitude, float longitude)
    {
        float lat = latitude * Mathf.Deg2Rad;
        float lon = longitude * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon));
    }

    private static int Networks(PlanetData planet)
    {
        PowerSystem power = planet.factory.powerSystem;
        return power.nodePool.Take(power.nodeCursor).Skip(1).Select(n => n.networkId).Where(n => n > 0).Distinct().Count();
    }
}
