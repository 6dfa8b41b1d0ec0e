// The start: does the host's part, as BepInEx and Unity do, for a planet with an ore vein group of
// two veins and one oil seep, mined by a vein miner and an oil pump.
using System;
using System.Reflection;
using InfiniteResources;

public class Planet
{
    public readonly PlanetData data = new PlanetData
    {
        veinGroups = new[]
        {
            new PlanetData.VeinGroup { type = EVeinType.Iron, count = 2, amount = 2000 },
            new PlanetData.VeinGroup { type = EVeinType.Oil, count = 1, amount = 50000 },
        },
    };
    public readonly VeinData[] veinPool =
    {
        new VeinData { type = EVeinType.Iron, amount = 1000, groupIndex = 0, productId = 1 },
        new VeinData { type = EVeinType.Iron, amount = 1000, groupIndex = 0, productId = 1 },
        new VeinData { type = EVeinType.Oil, amount = 50000, groupIndex = 1, productId = 2 },
    };
    public readonly MinerComponent miner = new MinerComponent { type = EMinerType.Vein, veins = new[] { 0, 1 }, veinCount = 2 };
    public readonly MinerComponent pump = new MinerComponent { type = EMinerType.Oil, veins = new[] { 2 }, veinCount = 1 };
    public readonly PlanetFactory factory;

    public Planet()
    {
        data.veinAmounts[(int)EVeinType.Iron] = 2000;
        data.veinAmounts[(int)EVeinType.Oil] = 50000;
        factory = new PlanetFactory(data);
    }

    // Runs both miners at full power.
    public void Run(int ticks)
    {
        for (int tick = 0; tick < ticks; tick++)
        {
            miner.InternalUpdate(factory, veinPool, 1f);
            pump.InternalUpdate(factory, veinPool, 1f);
        }
    }

    // The counters: each vein's amount, the planet's total for the type and the group's amount.
    public long[] Ore => new long[] { veinPool[0].amount, veinPool[1].amount, data.veinAmounts[(int)EVeinType.Iron], data.veinGroups[0].amount };

    public long[] Oil => new long[] { veinPool[2].amount, data.veinAmounts[(int)EVeinType.Oil], data.veinGroups[1].amount };

    // Loads the plugin as BepInEx and Unity do.
    public static dspInfiniteResources Load()
    {
        var plugin = new dspInfiniteResources();
        plugin.Awake();
        return plugin;
    }

    // Destroys the plugin as Unity does, through its private OnDestroy.
    public static void Unload(dspInfiniteResources plugin) =>
        typeof(dspInfiniteResources).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

    public static void Main()
    {
        const int ticks = 600;
        var planet = new Planet();
        var plugin = Load();
        planet.Print("before");
        planet.Run(ticks);
        planet.Print($"after {ticks} ticks");
        Unload(plugin);
        planet.Run(ticks);
        planet.Print($"after OnDestroy and {ticks} more ticks");
    }

    private void Print(string when)
    {
        Console.WriteLine($"{when}:");
        Console.WriteLine($"  ore: veins {Ore[0]} + {Ore[1]}, planet {Ore[2]}, group {Ore[3]}; products made {factory.productRegister[1]}");
        Console.WriteLine($"  oil: seep {Oil[0]}, planet {Oil[1]}, group {Oil[2]}; products made {factory.productRegister[2]}");
    }
}
