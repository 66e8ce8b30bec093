using UnityEngine;

namespace FehuMounts;

/// <summary>
/// On the player's side, while the local player looks at this deer, [Q] asks the server to pet it
/// and [R] asks for a new name. On the server a tamed deer that is not ridden keeps to its goal:
/// its owner while following, else its stay position.
/// </summary>
internal sealed class DeerCommandController : MonoBehaviour, TextReceiver
{
    private ZNetView _view;
    private Character _deer;
    private Tameable _tameable;
    private AnimalAI _ai;
    private bool _walking;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _deer = GetComponent<Character>();
        _tameable = GetComponent<Tameable>();
        _ai = GetComponent<AnimalAI>();
    }

    private void Update()
    {
        if (_view == null || !_view.IsValid()) return;
        var player = Player.m_localPlayer;
        if (player != null && player.GetHoverObject() == gameObject
            && DeerSettings.InputAllowed)
        {
            if (Input.GetKeyDown(KeyCode.Q))
                DeerNetwork.Request(_view, "pet");
            else if (Input.GetKeyDown(KeyCode.R))
                TextInput.instance.RequestText(this, "Rename", 20);
        }
        if (DeerNetwork.IsServer && _view.IsOwner() && _deer != null
            && _ai != null && Plugin.IsFehuTamed(_view, _tameable)
            && !DeerLifecycle.HasRider(_deer))
            KeepToGoal();
    }

    private void KeepToGoal()
    {
        var zdo = _view.GetZDO();
        var goal = zdo.GetVec3(Plugin.StayPositionHash, transform.position);
        if (zdo.GetBool(Plugin.FollowHash, false))
        {
            var owner = Player.GetPlayer(Plugin.GetOwnerId(_view));
            if (owner == null)
            {
                Stop();
                return;
            }
            goal = owner.transform.position;
        }
        var distance = Vector3.Distance(transform.position, goal);
        // Beyond FollowTeleportDistance the deer stops: it is never teleported.
        if (distance <= Plugin.FollowStopDistance.Value
            || distance > Plugin.FollowTeleportDistance.Value)
            Stop();
        else if (_walking || distance > Plugin.FollowStartDistance.Value)
        {
            _walking = true;
            DeerLifecycle.WalkTo(_ai, goal, false);
        }
    }

    /// <summary>
    /// Stops the deer once when it arrives and does not hold it still, so it can still walk to
    /// food.
    /// </summary>
    private void Stop()
    {
        if (!_walking) return;
        _walking = false;
        _ai.StopMoving();
    }

    public string GetText()
    {
        return _view.GetZDO().GetString(DeerLifecycle.NameKey, "");
    }

    public void SetText(string text)
    {
        DeerNetwork.Request(_view, "rename", text);
    }
}
