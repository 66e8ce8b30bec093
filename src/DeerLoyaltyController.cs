using UnityEngine;

namespace FehuMounts;

internal sealed class DeerLoyaltyController : MonoBehaviour
{
    internal void AddLoyalty(int amount)
    {
    }
}
