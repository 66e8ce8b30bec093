/*
 * Carries deer actions from players to the server over one routed RPC and pushes shared settings
 * to clients. Update registers both handlers whenever the RPC system is replaced, and on the
 * server republishes settings every three seconds. Request packs a deer id, action, text,
 * direction and run flag. Receive reads them back in the same order and checks sender, rate,
 * distance and ownership before passing the action to DeerLifecycle.Handle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FehuMounts;

internal sealed class DeerNetwork : MonoBehaviour
{
    private const string Rpc = "FehuMounts.RequestV110";
    private readonly Dictionary<long, float> _lastRequest = new();
    private ZRoutedRpc _registered;
    private float _nextSettings;

    internal static bool IsServer => ZNet.instance != null
        && ZNet.instance.IsServer();

    private void Update()
    {
        if (ZRoutedRpc.instance == null)
            return;
        // A new RPC instance means a new session, so settings from the previous server are undone
        // and the per-sender rate table starts empty.
        if (_registered != ZRoutedRpc.instance)
        {
            DeerSettings.RestoreLocal();
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, Receive);
            ZRoutedRpc.instance.Register<ZPackage>("FehuMounts.SettingsV110",
                (sender, packet) => DeerSettings.Receive(sender, packet));
            _registered = ZRoutedRpc.instance;
            _lastRequest.Clear();
            _nextSettings = 0f;
        }

        if (IsServer && Time.time >= _nextSettings)
        {
            _nextSettings = Time.time + 3f;
            DeerSettings.Publish();
        }
    }

    internal static void Request(ZNetView view, string action,
        string text = "", Vector3 direction = default, bool run = false)
    {
        // Clients send nothing until they hold the server's settings; a host sends straight to its
        // own UID.
        if (view == null || !view.IsValid()
            || ZRoutedRpc.instance == null || Player.m_localPlayer == null
            || (!IsServer && !DeerSettings.ClientReady))
            return;
        var packet = new ZPackage();
        packet.Write(view.GetZDO().m_uid);
        packet.Write(action);
        packet.Write(text);
        packet.Write(direction);
        packet.Write(run);
        var target = IsServer
            ? ZNet.GetUID()
            : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        if (target != 0L)
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc, packet);
    }

    private void OnDestroy()
    {
        DeerSettings.RestoreLocal();
    }

    private void Receive(long sender, ZPackage packet)
    {
        // Packets over 512 bytes are dropped before anything is read.
        if (!IsServer || packet.Size() > 512)
            return;
        Player player;
        // The host's own requests resolve to the local player; a remote sender needs a ready peer
        // with a spawned character.
        if (sender == ZNet.GetUID())
            player = Player.m_localPlayer;
        else
        {
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                return;
            var character = ZNetScene.instance.FindInstance(peer.m_characterID);
            player = character != null ? character.GetComponent<Player>() : null;
        }
        if (player == null || player.IsDead())
            return;
        var time = Time.time;
        // Allows one request per sender every 0.04 seconds, which is 25 per second; the table is
        // wiped once it grows past 512 senders.
        if (_lastRequest.TryGetValue(sender, out var last)
            && time - last < .04f)
            return;
        _lastRequest[sender] = time;
        if (_lastRequest.Count > 512)
            _lastRequest.Clear();
        try
        {
            var id = packet.ReadZDOID();
            var action = packet.ReadString();
            var text = packet.ReadString();
            var direction = packet.ReadVector3();
            var run = packet.ReadBool();
            var instance = ZNetScene.instance.FindInstance(id);
            if (instance == null)
                return;
            var deer = instance.GetComponent<Character>();
            var lifecycle = instance.GetComponent<DeerLifecycle>();
            var view = instance.GetComponent<ZNetView>();
            // Only a deer that this server owns, within 5 units of the sending player, can be
            // acted on.
            if (!Plugin.IsDeer(deer) || lifecycle == null || view == null
                || !view.IsValid() || !view.IsOwner())
                return;
            if (Vector3.Distance(player.transform.position,
                instance.transform.position) > 5f)
                return;
            lifecycle.Handle(player, action, text, direction, run);
        }
        catch (System.Exception error)
        {
            // Reading past the packet's end or bad data throws; the request is dropped and logged
            // only in debug mode.
            if (Plugin.DebugMode.Value)
                Plugin.Log.LogWarning("[FehuMounts] Rejected malformed request: "
                    + error.Message);
        }
    }
}
