using UnityEngine;

namespace FehuMounts;

/// <summary>
/// The rider's side of riding. While the local player rides this deer it keeps the player on the
/// deer, sends W A S D along the player's look and LeftShift as input, [Space] as "dismount", and
/// shows the rider the deer's stamina. The server moves the deer.
/// </summary>
internal sealed class FehuMountRideController : MonoBehaviour
{
    private ZNetView _view;
    private Character _deer;
    private bool _mounted;
    private bool _dismount;
    private float _lastRequest = -1f;
    private float _nextMessage;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _deer = GetComponent<Character>();
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid() || _deer == null) return;
        var player = Player.m_localPlayer;
        var riderId = _view.GetZDO().GetLong(DeerLifecycle.RiderKey, 0L);
        var riding = player != null && riderId != 0L
            && riderId == player.GetPlayerID();
        if (riding != _mounted)
        {
            _mounted = riding;
            _dismount = false;
            Plugin.WriteRidingDebug("[FehuMounts] " + (riding ? "Mounted" : "Dismounted")
                + " deer=" + _view.GetZDO().m_uid);
        }
        if (!riding) return;
        player.transform.position = transform.position;
        if (!DeerSettings.InputAllowed) return;
        if (Input.GetKeyDown(KeyCode.Space)) _dismount = true;
        // The server drops a sender's requests closer than 0.04 s and dismounts after 1.5 s
        // without input, so input goes out ten times a second.
        if (_dismount && Time.time - _lastRequest >= .045f)
        {
            _lastRequest = Time.time;
            DeerNetwork.Request(_view, "dismount");
        }
        else if (!_dismount && Time.time - _lastRequest >= .1f)
        {
            _lastRequest = Time.time;
            var forward = player.GetLookDir();
            forward.y = 0f;
            forward = forward.normalized;
            var right = Vector3.Cross(Vector3.up, forward);
            var direction = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) direction += forward;
            if (Input.GetKey(KeyCode.S)) direction -= forward;
            if (Input.GetKey(KeyCode.D)) direction += right;
            if (Input.GetKey(KeyCode.A)) direction -= right;
            DeerNetwork.Request(_view, "input", "", direction,
                Input.GetKey(KeyCode.LeftShift));
        }
        if (Time.time >= _nextMessage)
        {
            _nextMessage = Time.time + 1f;
            player.Message(MessageHud.MessageType.TopLeft, "Stamina "
                + Mathf.FloorToInt(_view.GetZDO().GetFloat(DeerLifecycle.StaminaKey,
                    DeerLifecycle.MaxStamina(_deer)))
                + "/" + DeerLifecycle.MaxStamina(_deer));
        }
    }
}
