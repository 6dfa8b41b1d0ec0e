// The plugin's jobs, run as the start joins them. Harmony's patches are process-wide, so the tests
// stay in one class, which xunit runs one test at a time, and each unloads what it loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using InfiniteResources;
using Xunit;

public class PluginTests : IDisposable
{
    /// <summary>
    /// This is the path that the stub's BaseUnityPlugin builds from the plugin's GUID, so whatever
    /// the tests write here is what the plugin's Bind calls read.
    /// </summary>
    private static readonly string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", "com.DrabeRex.InfiniteResources.cfg");
    private readonly Planet planet = new Planet();
    private dspInfiniteResources plugin;

    /// <summary>
    /// xunit makes a new instance for each test, so each test starts with no file and gets only the
    /// settings it writes itself.
    /// </summary>
    public PluginTests()
    {
        if (File.Exists(config))
        {
            File.Delete(config);
        }
    }

    public void Dispose()
    {
        if (plugin != null)
        {
            Planet.Unload(plugin);
        }
    }

    /// <summary>
    /// An empty setting leaves a bare [General] section, so Bind adds each missing key with its
    /// default and the plugin runs with both kinds on.
    /// </summary>
    private void Load(string setting = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[General]\n" + setting + "\n");
        plugin = Planet.Load();
    }

    // True where every counter fell, false where all stayed; anything between fails.
    private static bool Fell(long[] before, long[] after)
    {
        if (after.SequenceEqual(before))
        {
            return false;
        }
        // Where some counters moved and others did not, such as the veins falling while the planet
        // total stayed, the zip has a false entry and the test fails.
        Assert.All(after.Zip(before, (now, was) => now < was), Assert.True);
        return true;
    }

    [Fact]
    public void InfiniteOreKeepsTheCountersWhileTheMinerMakesProducts()
    {
        Load();
        var ore = planet.Ore;
        // Without the patches, the vein miner gains 10000 × 1 × 2 veins = 20000 a tick and mines
        // one unit every 30 ticks, so 20 units. The pump's rate of 50000 / 10000 is clamped to 1,
        // so it gains 10000 a tick and pumps 10 units.
        planet.Run(600);
        Assert.True(planet.factory.productRegister[1] > 0);
        Assert.False(Fell(ore, planet.Ore));
    }

    [Fact]
    public void InfiniteOilKeepsTheCountersWhileThePumpMakesProducts()
    {
        Load();
        var oil = planet.Oil;
        planet.Run(600);
        Assert.True(planet.factory.productRegister[2] > 0);
        Assert.False(Fell(oil, planet.Oil));
    }

    [Theory]
    [InlineData("EnableInfiniteVeins = false", true, false)]
    [InlineData("EnableInfiniteOil = false", false, true)]
    public void EachSettingTurnsItsKindOff(string setting, bool oreFalls, bool oilFalls)
    {
        Load(setting);
        var ore = planet.Ore;
        var oil = planet.Oil;
        planet.Run(600);
        // Turning off one kind makes only that kind's counters fall, so each setting is read on
        // its own.
        Assert.Equal(oreFalls, Fell(ore, planet.Ore));
        Assert.Equal(oilFalls, Fell(oil, planet.Oil));
    }

    [Fact]
    public void AfterOnDestroyBothFallAgain()
    {
        Load();
        Planet.Unload(plugin);
        // Cleared so that Dispose does not run OnDestroy a second time.
        plugin = null;
        var ore = planet.Ore;
        var oil = planet.Oil;
        planet.Run(600);
        Assert.True(Fell(ore, planet.Ore));
        Assert.True(Fell(oil, planet.Oil));
    }

    [Fact]
    public void FindGivesTheFirstMatchAtOrAfterTheOffset()
    {
        var haystack = new[] { OpCodes.Ldc_I4_1, OpCodes.Sub, OpCodes.Ldc_I4_1, OpCodes.Sub }.Select(op => new CodeInstruction(op)).ToList();
        string[] needle = { "ldc.i4.1 NULL", "sub NULL" };
        Assert.Equal(0, dspInfiniteResources.Find(haystack, needle));
        Assert.Equal(2, dspInfiniteResources.Find(haystack, needle, 1));
        Assert.Equal(-1, dspInfiniteResources.Find(haystack, needle, 3));
        Assert.Equal(-1, dspInfiniteResources.Find(haystack, new[] { "dup NULL" }));
    }

    [Fact]
    public void MissingOilSitesAreLoggedAndLeftWhileTheOreSitesKeepTheirEdits()
    {
        var original = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate)));
        // Cut before the oil group's site, so that only the oil's first two sites are found.
        int cut = original.FindLastIndex(ins => ins.ToString() == "ldflda System.Int64 VeinGroup::amount");
        var transpiler = typeof(dspInfiniteResources).GetNestedType("SetInfiniteResources", BindingFlags.NonPublic).GetMethod("Transpiler");
        var log = new StringWriter();
        var stdout = Console.Out;
        // The stub logger writes to Console, so the output is captured here, and the finally block
        // restores it even if the transpiler throws.
        Console.SetOut(log);
        List<CodeInstruction> edited;
        try
        {
            Load();
            // Cloning leaves the original instructions as they were for the comparison below.
            edited = ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { original.Take(cut).Select(ins => ins.Clone()) })).ToList();
        }
        finally
        {
            Console.SetOut(stdout);
        }
        Assert.Contains("[Error  :Infinite Resources] ERROR: OIL IL Instructions not found", log.ToString());
        // A third index of -1 shows which of the oil's three sites was not found.
        Assert.Matches(@"ERROR: \d+ - \d+ - -1", log.ToString());
        Assert.DoesNotContain("ERROR: Vein", log.ToString());
        // The three changed instructions are each now ldc.i4.0, and nothing in the oil part
        // changed.
        var changed = Enumerable.Range(0, cut).Where(i => edited[i].opcode != original[i].opcode).ToList();
        Assert.Equal(3, changed.Count);
        Assert.All(changed, i => Assert.True(i < 460 && edited[i].opcode == OpCodes.Ldc_I4_0));
    }
}
