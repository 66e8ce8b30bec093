using UnityEngine;

namespace FehuMounts;

internal sealed class DeerVisualController : MonoBehaviour
{
}
