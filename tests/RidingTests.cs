/*
 * Checks mounting, steering, galloping, stamina and dismounting. It also checks who may ride which
 * deer and that a rider sending no usable input is thrown. Rider and stamina are read from ZDO
 * keys through the helpers, and input comes from host key commands or direct Handle calls with a
 * movement vector.
 */
using UnityEngine;
using Xunit;

namespace FehuMounts.Tests;

public class RidingTests
{
    private static long Rider(Character deer) => World.Zdo(deer).GetLong(DeerLifecycle.RiderKey, 0L);
    /// <summary>
    /// Stamina defaults to -1 here, so an unset value is told apart from an empty bar.
    /// </summary>
    private static float Stamina(Character deer) => World.Zdo(deer).GetFloat(DeerLifecycle.StaminaKey, -1f);

    [Fact]
    public void ShiftEMountsWSteersWithTheStarBonusShiftGallopsSpaceDismounts()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 3, 0, 3, host.Player.GetPlayerID());
        host.Execute("look 1");
        host.Execute("hold LeftShift");
        // E pressed while LeftShift is held mounts instead of toggling follow.
        host.Execute("press E");
        host.Execute("release LeftShift");
        Assert.Equal(host.Player.GetPlayerID(), Rider(deer));

        host.Execute("hold W");
        host.Execute("wait 1");
        var walked = deer.transform.position.z - 3f;
        // One second of W on a 3-star deer is expected to cover 4.5 to 5.75 units. Walking does
        // not use stamina, which stays at 125.
        Assert.InRange(walked, 4.5f, 5.75f);
        // The rider is kept at the deer's position.
        Assert.Equal(deer.transform.position, host.Player.transform.position);
        Assert.Equal(125f, Stamina(deer));

        host.Execute("hold LeftShift");
        host.Execute("wait 1");
        // Galloping adds 10 to 11.5 units in one second and takes stamina down to 105 to 115.
        Assert.InRange(deer.transform.position.z - 3f - walked, 10f, 11.5f);
        Assert.InRange(Stamina(deer), 105f, 115f);

        host.Execute("release W");
        host.Execute("release LeftShift");
        host.Execute("press Space");
        host.Execute("wait 2");
        Assert.Equal(0L, Rider(deer));
        // After Space, the rider is cleared, the deer's speeds return to 2, 2 and 7, and stamina
        // refills to 125 within 2 s.
        Assert.Equal((2f, 2f, 7f), (deer.m_speed, deer.m_walkSpeed, deer.m_runSpeed));
        Assert.Equal(125f, Stamina(deer));
    }

    [Fact]
    public void OnlyEligibleDeerAndRidersMountAndSilentRidersAreThrown()
    {
        var host = World.Start();
        var owner = host.Player;
        var young = World.Tamed(host, 3, 0, 3, owner.GetPlayerID());
        // Marks the deer as a fawn directly through the ZDO key.
        World.Zdo(young).Set("FehuMounts.Fawn", true);
        var low = World.Tamed(host, 1, 3, 0, owner.GetPlayerID());
        var ready = World.Tamed(host, 2, -3, 0, owner.GetPlayerID());
        young.GetComponent<DeerLifecycle>().Handle(owner, "ride", "", Vector3.zero, false);
        low.GetComponent<DeerLifecycle>().Handle(owner, "ride", "", Vector3.zero, false);
        Plugin.EnableDeerRiding.Value = false;
        ready.GetComponent<DeerLifecycle>().Handle(owner, "ride", "", Vector3.zero, false);
        // The fawn, the 1-star deer and, with riding disabled, the 2-star deer all refuse. The sum
        // of 0 shows that no rider was stored on any of them.
        Assert.Equal(0L, Rider(young) + Rider(low) + Rider(ready));

        Plugin.EnableDeerRiding.Value = true;
        // A second player with a different id, not the owner.
        var stranger = new GameObject("Stranger").AddComponent<Player>();
        ready.GetComponent<DeerLifecycle>().Handle(stranger, "ride", "", Vector3.zero, false);
        Assert.Equal(0L, Rider(ready));
        Plugin.OnlyOwnerCanRide.Value = false;
        ready.GetComponent<DeerLifecycle>().Handle(stranger, "ride", "", Vector3.zero, false);
        Assert.Equal(stranger.GetPlayerID(), Rider(ready));

        // Non-finite input does not count as input: 1.5 s later the rider is thrown.
        for (var step = 0; step < 4; step++)
        {
            // Four half-second steps give 2 s of NaN input, which is longer than the 1.5 s after
            // which the rider is thrown.
            ready.GetComponent<DeerLifecycle>().Handle(stranger, "input", "", new Vector3(float.NaN, 0f, 1f), true);
            Engine.Run(.5f);
        }
        Assert.Equal(0L, Rider(ready));
    }
}
