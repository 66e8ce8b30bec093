using UnityEngine;

namespace FehuMounts;

internal sealed class FehuMountRideController : MonoBehaviour
{
}
