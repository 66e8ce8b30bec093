/*
 * Starts the plug-in and checks that loading writes every setting to the config file. It also
 * checks that a legacy value is taken over only once and that both the Deer prefab and spawned
 * deer get the plug-in's components and food list. Settings are found by reflection over the
 * static non-public fields of Plugin and DeerSettings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace FehuMounts.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsEverySettingMigratesOnceAndPatchesDeer()
    {
        // DeerFoods repeats Carrot and mixes spacing. The food list must trim the names and drop
        // the duplicate.
        var host = World.Start("[General]\nMinStarsToRide = 4\n[Taming]\nDeerFoods = Carrot, Onion,Carrot\n");
        var text = File.ReadAllText(World.ConfigFile);
        // Every static non-public ConfigEntryBase field counts. 35 entries are expected, each
        // written as "Key = " to the file.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Concat(typeof(DeerSettings).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            .Select(field => field.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(35, entries.Count);
        Assert.All(entries, entry => Assert.Contains(entry.Key + " = ", text));
        Assert.Equal(4, Plugin.MinStarsToRide.Value);

        var prefab = ZNetScene.instance.GetPrefab("Deer");
        host.Execute("spawn 1 0 3");
        // The prefab and a deer spawned from it must both carry the patch.
        foreach (var deer in new[] { prefab, host.Deer[0].gameObject })
        {
            Assert.Equal(600f, deer.GetComponent<Tameable>().m_fedDuration);
            Assert.NotNull(deer.GetComponent<DeerLifecycle>());
            Assert.NotNull(deer.GetComponent<FehuMountRideController>());
            Assert.NotNull(deer.GetComponent<DeerCommandController>());
            Assert.NotNull(deer.GetComponent<DeerLoyaltyController>());
            Assert.NotNull(deer.GetComponent<DeerBreedingController>());
            Assert.NotNull(deer.GetComponent<DeerVisualController>());
            // Reads the private _foods list by reflection. Order is kept and the duplicate Carrot
            // appears once.
            var foods = (List<ItemDrop>)typeof(DeerFoodConsumer).GetField("_foods", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(deer.GetComponent<DeerFoodConsumer>());
            Assert.Equal(new[] { "Carrot", "Onion" }, foods.Select(food => food.name));
        }

        // The legacy value is taken over once: set back, it stays on the next load.
        Plugin.MinStarsToRide.Value = 2;
        // sameFolder reuses the written config. The value set back to 2 survives, so the legacy 4
        // is not applied again.
        World.Start(sameFolder: true);
        Assert.Equal(2, Plugin.MinStarsToRide.Value);
    }
}
