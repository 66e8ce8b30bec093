using UnityEngine;

namespace FehuMounts;

internal sealed class DeerBreedingController : MonoBehaviour
{
}
