using UnityEngine;

namespace FehuMounts;

internal sealed class DeerLoyaltyController : MonoBehaviour
{
    /// <summary>
    /// Loyalty is kept in the ZDO, within 0 to 100, where Describe and LoyaltyBonus read it.
    /// </summary>
    internal void AddLoyalty(int amount)
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        zdo.Set("FehuMounts_Loyalty", Mathf.Clamp(
            zdo.GetInt("FehuMounts_Loyalty", 0) + amount, 0, 100));
    }
}
