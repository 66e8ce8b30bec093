using System.Collections.Generic;
using UnityEngine;

namespace FehuMounts;

internal sealed class DeerFoodConsumer : MonoBehaviour
{
    private Tameable _tameable;
    private List<ItemDrop> _foods = new();

    internal void Configure(Tameable tameable, List<ItemDrop> foods)
    {
        _tameable = tameable;
        _foods = foods;
    }
}
