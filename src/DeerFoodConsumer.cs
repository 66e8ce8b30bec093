/*
 * Update runs only for a server-owned, riderless deer after Configure has supplied the Tameable
 * and the food list. Each frame it adds to a taming tick and, while hungry, rescans for food at
 * most once a second, walks to the chosen item and eats it within 1.5 units. Eating stamps the
 * feeding time and, in instant mode, adds a fixed share of progress. AddProgress clamps progress,
 * mirrors it into the game's time-left value and finishes taming at 100.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FehuMounts;

/// <summary>
/// Server-side feeding and taming. A deer has no MonsterAI, so the game's own feeding and taming
/// never run for it: while hungry it walks to the nearest dropped food and eats one item, and an
/// untamed deer grows tame. Progress is kept in the ZDO, and only the owning server writes it.
/// </summary>
internal sealed class DeerFoodConsumer : MonoBehaviour
{
    private Tameable _tameable;
    private List<ItemDrop> _foods = new();
    private ZNetView _view;
    private Character _deer;
    private AnimalAI _ai;
    private ItemDrop _target;
    private float _nextScan;
    private float _tamingElapsed;

    /// <summary>
    /// Until this is called _tameable is null and Update returns at once; with the default empty
    /// list FindFood never picks a target.
    /// </summary>
    internal void Configure(Tameable tameable, List<ItemDrop> foods)
    {
        _tameable = tameable;
        _foods = foods;
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _deer = GetComponent<Character>();
        _ai = GetComponent<AnimalAI>();
    }

    private void Update()
    {
        if (!DeerNetwork.IsServer || _view == null || !_view.IsValid()
            || !_view.IsOwner() || _tameable == null || _deer == null
            || _ai == null || DeerLifecycle.HasRider(_deer))
            return;
        var taming = Plugin.EnableDeerTaming.Value
            && Plugin.ManualTamingFallback.Value
            && !Plugin.IsFehuTamed(_view, _tameable);
        // Progress uses the real time gathered since the last tick, so with a 600 s taming time a
        // 1 s tick adds 100 * 1 / 600 ≈ 0.17 %. The timer resets even when no progress is added.
        _tamingElapsed += Time.deltaTime;
        if (_tamingElapsed >= Plugin.DeerTamingTickSeconds.Value)
        {
            // Boar-like taming: every tick while fed and calm adds its share of the taming time.
            if (taming && Plugin.UseBoarLikeTaming.Value
                && !Plugin.InstantTamingPerFood.Value
                && !_tameable.IsHungry() && !_ai.IsAlerted())
                AddProgress(100f * _tamingElapsed / _tameable.m_tamingTime);
            _tamingElapsed = 0f;
        }
        if (!_tameable.IsHungry())
        {
            _target = null;
            return;
        }
        // FindFood searches every ItemDrop in the scene, so it runs at most once a second, and the
        // deer keeps its last target in between.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 1f;
            _target = FindFood();
        }
        if (_target == null) return;
        if (Vector3.Distance(transform.position, _target.transform.position) > 1.5f)
        {
            DeerLifecycle.WalkTo(_ai, _target.transform.position, false);
            return;
        }
        _ai.StopMoving();
        Plugin.WriteFoodDebug("[FehuMounts] Deer " + _view.GetZDO().m_uid
            + " ate " + Utils.GetPrefabName(_target.gameObject));
        _target.RemoveOne();
        _target = null;
        // The game's own feeding key is stamped here, which is what Tameable.IsHungry reads.
        _view.GetZDO().Set(ZDOVars.s_tameLastFeeding,
            ZNet.instance.GetTime().Ticks);
        if (taming && Plugin.InstantTamingPerFood.Value)
            AddProgress(Plugin.TamingFoodProgressPerEat.Value);
    }

    private ItemDrop FindFood()
    {
        ItemDrop nearest = null;
        // Starting at the scan range and comparing with <= picks the nearest item, and the later
        // item wins a tie.
        var nearestDistance = Plugin.DeerFoodScanRange.Value;
        foreach (var item in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            var distance = Vector3.Distance(transform.position, item.transform.position);
            if (distance > Plugin.DeerFoodScanRange.Value) continue;
            var prefabName = Utils.GetPrefabName(item.gameObject);
            if (Plugin.DebugRawFood.Value)
                Plugin.Log.LogInfo("[FehuMounts] Raw food name=" + item.name
                    + " prefab=" + prefabName + " drop_prefab="
                    + (item.m_itemData.m_dropPrefab?.name ?? "null"));
            if (distance <= nearestDistance
                && _foods.Exists(food => food != null && food.name == prefabName))
            {
                nearest = item;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    private void AddProgress(float percent)
    {
        var zdo = _view.GetZDO();
        // For example, 95 + 10 clamps to 100 and completes taming. With a 600 s taming time, 25 %
        // progress leaves 450 s.
        var progress = Mathf.Clamp(zdo.GetFloat(Plugin.TameProgressKey, 0f)
            + percent, 0f, 100f);
        zdo.Set(Plugin.TameProgressKey, progress);
        // The game's hover text shows tameness from the time left.
        zdo.Set(ZDOVars.s_tameTimeLeft,
            _tameable.m_tamingTime * (1f - progress / 100f));
        Plugin.WriteFoodDebug("[FehuMounts] Taming progress " + zdo.m_uid
            + " " + Mathf.FloorToInt(progress) + "%");
        if (progress >= 100f) Plugin.CompleteTaming(gameObject);
    }
}
