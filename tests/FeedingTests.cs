/*
 * Checks how a deer finds, walks to and eats dropped food, and how eating builds tame progress.
 * Items are placed with the host's "drop" command and time runs through Engine.Run. Progress is
 * read from the TameProgressKey float on the deer's ZDO, and the last test switches plugin
 * settings between phases.
 */
using UnityEngine;
using Xunit;

namespace FehuMounts.Tests;

public class FeedingTests
{
    private static float Progress(Character deer) => deer.GetComponent<ZNetView>().GetZDO().GetFloat(Plugin.TameProgressKey, 0f);

    [Fact]
    public void HungryDeerWalksToFoodEatsAndGrowsTame()
    {
        var host = World.Start("[Taming]\nDeerTamingDuration = 20\n");
        host.Execute("spawn 0 0 4");
        host.Execute("drop Raspberry 2 4 3");
        var deer = host.Deer[0];
        var food = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)[0];
        Engine.Run(10f);
        // The deer stops 1 to 1.5 units from the food rather than at its centre.
        Assert.InRange(Vector3.Distance(deer.transform.position, food.transform.position), 1f, 1.5f);
        Assert.Equal(2, food.m_itemData.m_stack);
        // After 10 of the 20 configured seconds, progress is expected to be between 30 and 60
        // percent, and the deer is not yet tamed.
        Assert.InRange(Progress(deer), 30f, 60f);
        Assert.False(deer.IsTamed());

        Engine.Run(20f);
        var view = deer.GetComponent<ZNetView>();
        Assert.True(deer.IsTamed());
        Assert.True(Plugin.IsFehuTamed(view, deer.GetComponent<Tameable>()));
        // A newly tamed deer starts in the Stay command state, and the food stack is not eaten
        // again.
        Assert.Equal("Stay", view.GetZDO().GetString(Plugin.CommandStateHash, ""));
        Assert.Equal(2, food.m_itemData.m_stack);
    }

    [Fact]
    public void OnlyFoodInRangeIsEatenAndProgressNeedsFeedingAndTaming()
    {
        var host = World.Start();
        host.Execute("spawn 0 0 0");
        host.Execute("drop Stone 1 1");
        host.Execute("drop Raspberry 0 9");
        Engine.Run(3f);
        // Stone is not food and the raspberry at distance 9 is out of reach. The deer does not
        // move, both items remain and progress stays 0.
        Assert.Equal(Vector3.zero, host.Deer[0].transform.position);
        Assert.Equal(2, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
        Assert.Equal(0f, Progress(host.Deer[0]));

        Plugin.InstantTamingPerFood.Value = true;
        host.Execute("drop Raspberry 0 2 5");
        Engine.Run(3f);
        // With InstantTamingPerFood, one meal sets progress to exactly 20.
        Assert.Equal(20f, Progress(host.Deer[0]));

        Plugin.InstantTamingPerFood.Value = false;
        Plugin.EnableDeerTaming.Value = false;
        host.Execute("spawn 0 20 20");
        host.Execute("drop Carrot 20 21");
        Engine.Run(10f);
        // With taming disabled, the deer still eats and is no longer hungry, but gains no
        // progress.
        Assert.False(host.Deer[1].GetComponent<Tameable>().IsHungry());
        Assert.Equal(0f, Progress(host.Deer[1]));
    }
}
