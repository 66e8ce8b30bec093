using UnityEngine;

namespace FehuMounts;

/// <summary>
/// A fawn is shown at half its scale until it has grown up.
/// </summary>
internal sealed class DeerVisualController : MonoBehaviour
{
    private ZNetView _view;
    private Vector3 _scale;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _scale = transform.localScale;
    }

    private void Update()
    {
        transform.localScale = DeerLifecycle.IsFawn(_view) ? _scale * .5f : _scale;
    }
}
