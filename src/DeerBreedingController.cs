using UnityEngine;

namespace FehuMounts;

/// <summary>
/// On the server, every two seconds, lets DeerLifecycle mate, count the crowd or give birth.
/// UpdateBreeding checks every condition itself.
/// </summary>
internal sealed class DeerBreedingController : MonoBehaviour
{
    private ZNetView _view;
    private DeerLifecycle _lifecycle;
    private float _nextCheck;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _lifecycle = GetComponent<DeerLifecycle>();
    }

    private void Update()
    {
        if (!DeerNetwork.IsServer || _lifecycle == null || _view == null
            || !_view.IsValid() || Time.time < _nextCheck)
            return;
        _nextCheck = Time.time + 2f;
        var zdo = _view.GetZDO();
        var cooldown = zdo.GetLong(Plugin.BreedingCooldownHash, 0L);
        _lifecycle.UpdateBreeding();
        Plugin.WriteBreedingDebug("[FehuMounts] Breeding check deer=" + zdo.m_uid
            + (zdo.GetLong(Plugin.BreedingCooldownHash, 0L) != cooldown
                ? " mated" : " no mating"));
    }
}
