/*
 * Checks deer breeding end to end and the pure rules behind it. Each scenario starts a world from
 * a config text, places deer with World.Tamed or FedTamed, advances time with "wait", and then
 * reads the result from each deer's ZDO, hover text, level and scale. FedTamed stamps a
 * last-feeding time so that its deer counts as fed. The last test calls DeerRules directly and
 * needs no world.
 */
using UnityEngine;
using Xunit;

namespace FehuMounts.Tests;

public class BreedingTests
{
    /// <summary>
    /// Reads the breeding cooldown stored on the deer's ZDO. It gives 0 when the deer has never
    /// mated, which later asserts use as "did not breed".
    /// </summary>
    private static long Cooldown(Character deer) => World.Zdo(deer).GetLong(Plugin.BreedingCooldownHash, 0L);

    /// <summary>
    /// World.Tamed alone leaves a deer hungry. Setting s_tameLastFeeding to the current network
    /// time makes it count as fed, and mating needs a fed deer.
    /// </summary>
    private static Character FedTamed(Host host, int stars, int x, int z, long owner)
    {
        var deer = World.Tamed(host, stars, x, z, owner);
        World.Zdo(deer).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        return deer;
    }

    [Fact]
    public void TwoFedTamedDeerOfOneOwnerBreedATamedFawn()
    {
        var host = World.Start("[Breeding]\nPregnancyDuration = 10\nMaxDeerStars = 2\n");
        var owner = host.Player.GetPlayerID();
        var mother = FedTamed(host, 2, 0, 3, owner);
        var father = FedTamed(host, 3, 2, 3, owner);
        host.Execute("wait 3");
        // The two hover texts are joined, so the assert passes whichever parent carries the
        // pregnancy.
        Assert.Contains("Expecting fawn: ", mother.GetComponent<Tameable>().GetHoverText() + father.GetComponent<Tameable>().GetHoverText());
        // After mating, both parents get the same cooldown, set in the future.
        Assert.True(Cooldown(mother) > ZNet.instance.GetTime().Ticks && Cooldown(father) == Cooldown(mother));

        host.Execute("wait 12");
        // Index 2 is the first deer born after the two parents.
        var fawn = host.Deer[2];
        var view = fawn.GetComponent<ZNetView>();
        Assert.True(DeerLifecycle.IsFawn(view) && Plugin.IsFehuTamed(view, fawn.GetComponent<Tameable>()));
        Assert.Equal(owner, Plugin.GetOwnerId(view));
        // With MaxDeerStars = 2, the fawn is expected at level 3 even though one parent was made
        // with 3.
        Assert.Equal(3, fawn.GetLevel());
    }

    [Fact]
    public void NoMatingAcrossOwnersWhileHungryOrInACrowdAndNoBirthIntoACrowd()
    {
        var host = World.Start("[Breeding]\nPregnancyDuration = 5\nMaxNearbyDeer = 3\n");
        var owner = host.Player.GetPlayerID();
        var strangers = new[] { FedTamed(host, 0, 0, 0, owner), FedTamed(host, 0, 1, 0, 42L) };
        // The second deer is tamed but never fed, so this pair must not mate.
        var hungry = new[] { FedTamed(host, 0, 100, 0, owner), World.Tamed(host, 0, 101, 0, owner) };
        // Three deer together reach MaxNearbyDeer = 3, so none of them may mate.
        var crowd = new[] { FedTamed(host, 0, 200, 0, owner), FedTamed(host, 0, 201, 0, owner), FedTamed(host, 0, 202, 0, owner) };
        var pair = new[] { FedTamed(host, 0, 300, 0, owner), FedTamed(host, 0, 301, 0, owner) };
        host.Execute("wait 3");
        // Only the isolated, fed pair at x 300 may start a pregnancy.
        Assert.All(new[] { strangers, hungry, crowd }, group => Assert.All(group, deer => Assert.Equal(0L, Cooldown(deer))));
        Assert.All(pair, deer => Assert.NotEqual(0L, Cooldown(deer)));

        // A wild deer spawned beside the pair makes three deer near the mother. The count after
        // the wait is 9 placed plus 1 spawned, which is 10, with no birth.
        host.Execute("spawn 0 300 2");
        host.Execute("wait 8");
        Assert.Equal(10, host.Deer.Count);
        // Index 9 is the spawned deer. Moving it 50 units away clears the crowd, so the fawn
        // arrives and the count becomes 11.
        host.Deer[9].transform.position = new Vector3(300f, 0f, 50f);
        host.Execute("wait 3");
        Assert.Equal(11, host.Deer.Count);
    }

    [Fact]
    public void AFawnGrowsUpAndTheButcherKnifeSparesItTillThen()
    {
        var host = World.Start("[Breeding]\nPregnancyDuration = 1\nFawnGrowthSeconds = 60\n");
        var owner = host.Player.GetPlayerID();
        FedTamed(host, 3, 0, 3, owner);
        FedTamed(host, 3, 1, 3, owner);
        host.Execute("wait 6");
        var fawn = host.Deer[2];
        // A newborn is expected at half scale.
        Assert.Equal(.5f, fawn.transform.localScale.x);
        // A fawn refuses riders, so no rider id is stored.
        fawn.GetComponent<DeerLifecycle>().Handle(host.Player, "ride", "", Vector3.zero, false);
        Assert.Equal(0L, World.Zdo(fawn).GetLong(DeerLifecycle.RiderKey, 0L));
        // The butcher knife leaves the fawn at 50 health. A stone then takes 10, leaving 40.
        host.Execute("hit KnifeButcher 3");
        Assert.Equal(50f, fawn.GetHealth());
        host.Execute("hit Stone 3");
        Assert.Equal(40f, fawn.GetHealth());

        // After FawnGrowthSeconds the deer is no longer a fawn, is back to full scale and accepts
        // the player as rider.
        host.Execute("wait 60");
        Assert.False(DeerLifecycle.IsFawn(fawn.GetComponent<ZNetView>()));
        Assert.Equal(1f, fawn.transform.localScale.x);
        fawn.GetComponent<DeerLifecycle>().Handle(host.Player, "ride", "", Vector3.zero, false);
        Assert.Equal(host.Player.GetPlayerID(), World.Zdo(fawn).GetLong(DeerLifecycle.RiderKey, 0L));
    }

    [Fact]
    public void OffspringStarsPregnancyCountdownAndBirthCap()
    {
        // Worked values for OffspringStars with parents 2 and 4. A roll of .69 gives the lower
        // parent (2). A roll from .7 to .949 gives the higher one (4). A roll of .95 gives one
        // above the higher (5). The last argument caps the result, so .97 with cap 3 gives 3.
        Assert.Equal(2, DeerRules.OffspringStars(4, 2, .69, 5));
        Assert.Equal(4, DeerRules.OffspringStars(2, 4, .7, 5));
        Assert.Equal(4, DeerRules.OffspringStars(2, 4, .949, 5));
        Assert.Equal(5, DeerRules.OffspringStars(2, 4, .95, 5));
        Assert.Equal(3, DeerRules.OffspringStars(2, 4, .97, 3));
        // PregnancyRemaining(5, 1) is 4. A negative second value leaves the full 5, and an overdue
        // one stops at .001 rather than 0. A duration of 0 always gives 0.
        Assert.Equal(4f, DeerRules.PregnancyRemaining(5f, 1f));
        Assert.Equal(5f, DeerRules.PregnancyRemaining(5f, -3f));
        Assert.Equal(.001f, DeerRules.PregnancyRemaining(5f, 10f));
        Assert.Equal(0f, DeerRules.PregnancyRemaining(0f, 1f));
        // Birth is allowed only while the first count is below the second: 5 of 6 passes, while 6
        // of 6 and 2 of 1 fail.
        Assert.True(DeerRules.CanGiveBirth(5, 6));
        Assert.False(DeerRules.CanGiveBirth(6, 6));
        Assert.False(DeerRules.CanGiveBirth(2, 1));
    }
}
