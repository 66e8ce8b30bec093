using UnityEngine;

namespace FehuMounts;

internal sealed class DeerCommandController : MonoBehaviour
{
}
