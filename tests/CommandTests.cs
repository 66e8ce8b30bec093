/*
 * Drives the owner's key commands on tamed deer through the host. E toggles follow and stay, Q
 * pets, R renames and Shift + E rides. The last test calls DeerLifecycle.Handle directly to check
 * who may act on which deer. State is read back from hover text and from ZDO fields such as
 * loyalty, follow flag, name and owner.
 */
using UnityEngine;
using Xunit;

namespace FehuMounts.Tests;

public class CommandTests
{
    private static string Hover(Character deer) => deer.GetComponent<Tameable>().GetHoverText();
    /// <summary>
    /// Loyalty is read by its raw ZDO key string, not through a constant.
    /// </summary>
    private static int Loyalty(Character deer) => World.Zdo(deer).GetInt("FehuMounts_Loyalty", 0);

    [Fact]
    public void HoverDescribesTamedDeerOnly()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 2, 0, 3, host.Player.GetPlayerID());
        // Spawns a wild deer, which becomes host.Deer[1], to compare its hover with the tamed
        // one's.
        host.Execute("spawn 0 0 -3");
        // The tamed hover lists name and stars, owner, loyalty, and hunger ("Hungry" because
        // World.Tamed does not feed), then the key hints.
        Assert.Equal("Deer — 2★\nOwner: Player\nLoyalty: 0 · Hungry\n[E] Follow · [Q] Pet · [R] Rename\n[Shift + E] Ride Deer", Hover(deer));
        // A wild deer keeps the plain tameness hover.
        Assert.StartsWith("Deer ( Tameness 0%", Hover(host.Deer[1]));
    }

    [Fact]
    public void EFollowsTheOwnerAndEAgainStays()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 0, 0, 3, host.Player.GetPlayerID());
        host.Execute("look 1");
        host.Execute("press E");
        host.Execute("goto 0 25");
        host.Execute("wait 12");
        // The following deer is expected to stop 2.5 to 3 units from the owner, not on top of
        // them.
        Assert.InRange(Vector3.Distance(deer.transform.position, host.Player.transform.position), 2.5f, 3f);

        // A second E switches back to stay, so the deer keeps its position while the owner walks
        // off.
        host.Execute("press E");
        var stay = deer.transform.position;
        host.Execute("goto 0 60");
        host.Execute("wait 5");
        Assert.Equal(stay, deer.transform.position);

        // Following again, an owner beyond FollowTeleportDistance leaves the deer where it is.
        host.Execute("goto 0 24");
        host.Execute("press E");
        host.Execute("goto 0 200");
        host.Execute("wait 3");
        Assert.Equal(stay, deer.transform.position);
    }

    [Fact]
    public void QPetsOncePerFiveSeconds()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 0, 0, 3, host.Player.GetPlayerID());
        host.Execute("look 1");
        host.Execute("press Q");
        host.Execute("press Q");
        // Two quick presses give 2, and one press after five seconds gives 4. So one pet adds 2,
        // and the press inside the five-second cooldown adds nothing.
        Assert.Equal(2, Loyalty(deer));
        host.Execute("wait 5");
        host.Execute("press Q");
        Assert.Equal(4, Loyalty(deer));
    }

    [Fact]
    public void RAsksForANameOfferingTheCurrentOne()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 0, 0, 3, host.Player.GetPlayerID());
        host.Execute("look 1");
        host.Execute("press R");
        Assert.True(TextInput.IsVisible());
        // Typing submits the name and closes the prompt. The new name then heads the hover.
        host.Execute("type Bambi");
        Assert.False(TextInput.IsVisible());
        Assert.StartsWith("Bambi — 0★", Hover(deer));
        host.Execute("press R");
        // Reopening the prompt offers the stored name.
        Assert.Equal("Bambi", deer.GetComponent<DeerCommandController>().GetText());
    }

    [Fact]
    public void ActionsNeedTheOwnerOrAClaimAndATamedDeer()
    {
        var host = World.Start();
        var player = host.Player;
        // Three kinds of deer: tamed but owned by another id (42), tamed with owner 0, and wild.
        var others = World.Tamed(host, 0, 0, 3, 42L);
        var unowned = World.Tamed(host, 0, 3, 0, 0L);
        host.Execute("spawn 0 -3 0");
        var wild = host.Deer[2];
        foreach (var action in new[] { "follow", "pet", "rename" })
            others.GetComponent<DeerLifecycle>().Handle(player, action, "Mine", Vector3.zero, false);
        // With owner-only commands on, none of the three actions reaches another owner's deer.
        Assert.False(World.Zdo(others).GetBool(Plugin.FollowHash, false));
        Assert.Equal(0, Loyalty(others));
        Assert.Equal("", World.Zdo(others).GetString(DeerLifecycle.NameKey, ""));
        // With the switch off, a non-owner can make the deer follow, but ownership stays with 42.
        Plugin.OnlyOwnerCommands.Value = false;
        others.GetComponent<DeerLifecycle>().Handle(player, "follow", "", Vector3.zero, false);
        Assert.True(World.Zdo(others).GetBool(Plugin.FollowHash, false));
        Assert.Equal(42L, Plugin.GetOwnerId(others.GetComponent<ZNetView>()));

        // Renaming an unowned tamed deer claims it. The stored name loses its angle brackets and
        // the control character and is cut to 20 characters: "iBambi/i the Brave a".
        unowned.GetComponent<DeerLifecycle>().Handle(player, "rename", "<i>Bambi</i>\u0007 the Brave and Bold Deer", Vector3.zero, false);
        Assert.Equal(player.GetPlayerID(), Plugin.GetOwnerId(unowned.GetComponent<ZNetView>()));
        Assert.Equal("iBambi/i the Brave a", World.Zdo(unowned).GetString(DeerLifecycle.NameKey, ""));

        // A wild deer ignores every action: no owner, loyalty, name or follow flag.
        foreach (var action in new[] { "follow", "pet", "rename", "ride" })
            wild.GetComponent<DeerLifecycle>().Handle(player, action, "Wild", Vector3.zero, false);
        Assert.Equal(0L, Plugin.GetOwnerId(wild.GetComponent<ZNetView>()));
        Assert.Equal(0, Loyalty(wild));
        Assert.Equal("", World.Zdo(wild).GetString(DeerLifecycle.NameKey, ""));
        Assert.False(World.Zdo(wild).GetBool(Plugin.FollowHash, false));
    }
}
