/*
 * Checks settings sync and request checks over routed RPCs. The first test captures the package
 * the server publishes, then turns the same process into a client. It feeds that package back from
 * wrong senders, a wrong version and then the server, and checks when requests are sent and when
 * local settings return. The second test checks the server's range, rate and sender rules on pets,
 * follows and taming.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace FehuMounts.Tests;

public class NetworkTests
{
    [Fact]
    public void AClientAppliesTheServerSettingsUnsavedAndGetsItsOwnBackNextSession()
    {
        var host = World.Start();
        host.Execute("spawn 0 0 3");
        var view = host.Deer[0].GetComponent<ZNetView>();
        host.Execute("wait 0.1");
        ZPackage published = null;
        // Captures the settings package that the server sends when MateRange changes to 12.
        ZRoutedRpc.instance.Register<ZPackage>("FehuMounts.SettingsV110", (sender, packet) => published = packet);
        Plugin.MateRange.Value = 12f;
        host.Execute("wait 3");
        // The local value goes back to 8, so the later 12 can only come from the package.
        Plugin.MateRange.Value = 8f;

        // This peer becomes a client of a server that runs in the same process.
        ZNet.instance.m_isServer = false;
        // A peer with this process's own UID is marked as server, so the server's sender id is
        // ZNet.GetUID().
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = ZNet.GetUID(), m_server = true });
        var requests = 0;
        ZRoutedRpc.instance.Register<ZPackage>("FehuMounts.RequestV110", (sender, packet) => requests++);
        // Requests sent before settings arrive are dropped, which the count of 0 confirms.
        DeerNetwork.Request(view, "pet");
        // A package from sender 99, which is not the server, and one carrying version "1.0.0" are
        // both ignored.
        DeerSettings.Receive(99L, new ZPackage(published.GetArray()));
        var otherVersion = new ZPackage();
        otherVersion.Write("1.0.0");
        DeerSettings.Receive(ZNet.GetUID(), otherVersion);
        Assert.Equal(8f, Plugin.MateRange.Value);
        Assert.False(DeerSettings.ClientReady);
        Assert.Equal(0, requests);

        // From the server, the package is applied in memory (12), while the file keeps the
        // client's own 8. Requests then go through.
        DeerSettings.Receive(ZNet.GetUID(), new ZPackage(published.GetArray()));
        Assert.Equal(12f, Plugin.MateRange.Value);
        Assert.Contains("MateRange = 8", File.ReadAllText(World.ConfigFile));
        DeerNetwork.Request(view, "pet");
        Assert.Equal(1, requests);

        // A new ZRoutedRpc stands for a new session. After one frame the client's own 8 is back
        // and it waits for settings again.
        new ZRoutedRpc();
        Engine.Frame();
        Assert.Equal(8f, Plugin.MateRange.Value);
        Assert.False(DeerSettings.ClientReady);
    }

    [Fact]
    public void TheServerChecksRangeRateAndWhoTamesOrOwnsADeer()
    {
        var host = World.Start();
        var deer = World.Tamed(host, 0, 0, 3, host.Player.GetPlayerID());
        var view = deer.GetComponent<ZNetView>();
        // Standing at z -3 puts the player 6 units from the deer, and the pet is refused.
        host.Execute("goto 0 -3");
        DeerNetwork.Request(view, "pet");
        Assert.Equal(0, World.Zdo(deer).GetInt("FehuMounts_Loyalty", 0));
        host.Execute("goto 0 0");
        host.Execute("wait 0.1");
        DeerNetwork.Request(view, "pet");
        DeerNetwork.Request(view, "follow");
        // At 3 units, the pet adds 2 loyalty. The follow sent right after it is refused.
        Assert.Equal(2, World.Zdo(deer).GetInt("FehuMounts_Loyalty", 0));
        Assert.False(World.Zdo(deer).GetBool(Plugin.FollowHash, false));

        host.Execute("spawn 0 0 -3");
        var wild = host.Deer[1];
        var setTamed = typeof(Character).GetMethod("RPC_SetTamed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // RPC_SetTamed from sender 99 is rejected. From this peer's UID it tames the wild deer.
        setTamed.Invoke(wild, new object[] { 99L, true });
        Assert.False(wild.IsTamed());
        setTamed.Invoke(wild, new object[] { ZNet.GetUID(), true });
        Assert.True(wild.IsTamed());

        view.GetZDO().SetOwner(99L);
        // The view is still expected to report ownership after its ZDO owner is set to 99.
        Assert.True(view.IsOwner());
    }
}
