/*
 * Makes the game's Deer tameable, commandable and rideable through BepInEx and Harmony.
 * Plugin.Awake binds the configuration, adds DeerNetwork and applies the Harmony patches. The
 * ZNetScene.Awake postfix then patches the Deer prefab, and the Character.Awake postfix patches
 * each spawned deer, both through EnsureDeerTameable. That method adds a Tameable tuned from the
 * Boar's, plus the mod's components. Other prefixes and postfixes take over damage, hover text,
 * interaction, taming RPCs and ZDO ownership for those deer. Tamed state lives in ZDO values keyed
 * by StableHash: CompleteTaming writes them on the server, and IsFehuTamed and GetOwnerId read
 * them back.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FehuMounts;

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class FawnProtectionPatch
{
    /// <summary>
    /// Harmony skips the original RPC_Damage when this prefix returns false. Damage to a fawn is
    /// dropped when a Player hits it holding KnifeButcher. A null hit, a non-player attacker or
    /// an empty hand all let the damage through.
    /// </summary>
    private static bool Prefix(Character __instance, HitData hit)
    {
        // The checks short-circuit left to right, so the component lookup and IsFawn run only for
        // a deer while ProtectFawns is on; any other character takes the normal damage path.
        if (!Plugin.IsDeer(__instance) || !DeerSettings.ProtectFawns.Value || !DeerLifecycle.IsFawn(__instance.GetComponent<ZNetView>()))
        {
            return true;
        }

        // With a null hit the null-conditional chain gives a null attacker, and an attacker that
        // is not a Player also becomes null; either way weapon is null below.
        Player? attacker = hit?.GetAttacker() as Player;
        ItemDrop.ItemData? weapon = attacker?.GetCurrentWeapon();
        // Exact, case-sensitive match on the weapon's drop prefab name. Any other weapon, or one
        // without a drop prefab, lets the damage through.
        return weapon?.m_dropPrefab == null || !weapon.m_dropPrefab.name.Equals("KnifeButcher", StringComparison.Ordinal);
    }
}

/// <summary>
/// Guards the game's RPC that sets a character tamed, so the server alone decides taming for the
/// mod's deer.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_SetTamed")]
internal static class DeerNativeTamingAuthorityPatch
{
    private static bool Prefix(Character __instance, long sender)
    {
        // Returning true runs the original RPC. It runs for any character without DeerLifecycle,
        // on any peer that is not the server, and on the server only when the sender is the
        // server's own UID; on the server, requests from other peers are dropped for these deer.
        return __instance.GetComponent<DeerLifecycle>() == null || !DeerNetwork.IsServer || sender == ZNet.GetUID();
    }
}

/// <summary>
/// Pins ownership of deer the server tracks, so their ZDOs stay owned, and therefore simulated, by
/// the server.
/// </summary>
[HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
internal static class DeerSimulationOwnerPatch
{
    /// <summary>
    /// __0 is SetOwner's first argument, the new owner's UID; assigning it through ref replaces the
    /// value the original method receives.
    /// </summary>
    private static void Prefix(ZDO __instance, ref long __0)
    {
        if (DeerNetwork.IsServer && DeerLifecycle.ServerObjects.Contains(__instance.m_uid))
        {
            // Whatever peer was requested, a ZDO listed in DeerLifecycle.ServerObjects is given to
            // the server's own UID; clients and unlisted ZDOs keep the requested owner.
            __0 = ZNet.GetUID();
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class DeerPrefabPatch
{
    /// <summary>
    /// Once the world's prefabs are loaded, the Deer prefab gets the Tameable and the mod's
    /// components, so every deer spawned from it carries them.
    /// </summary>
    private static void Postfix(ZNetScene __instance)
    {
        Plugin.PatchDeerPrefab(__instance);
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class DeerInstancePatch
{
    /// <summary>
    /// Each deer instance is patched again as it spawns, so it carries the components and a fresh
    /// food list even when it came from a prefab that was not patched.
    /// </summary>
    private static void Postfix(Character __instance)
    {
        if (Plugin.IsDeer(__instance))
        {
            // Passing true marks a live instance, which adds the runtime debug lines;
            // EnsureDeerTameable still returns early for deer carrying MonsterAI or a Sadle, or
            // lacking AnimalAI or Character.
            Plugin.EnsureDeerTameable(__instance.gameObject, true);
        }
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class DeerHoverTextPatch
{
    /// <summary>
    /// A tamed deer shows DeerLifecycle.Describe. Untamed deer keep the game's text.
    /// </summary>
    private static void Postfix(Tameable __instance, ref string __result)
    {
        // Either lookup may come back null; IsDeer returns false for a null character and
        // IsFehuTamed for a null view, so such objects keep the game's text.
        Character character = __instance.GetComponent<Character>();
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (Plugin.IsDeer(character) && Plugin.IsFehuTamed(view, __instance))
        {
            __result = DeerLifecycle.Describe(character, view);
        }
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class DeerInteractPatch
{
    /// <summary>
    /// On a deer with DeerLifecycle, [E] asks the server to toggle following and [Shift+E] to
    /// mount, and the game's own Interact is skipped.
    /// </summary>
    private static bool Prefix(Tameable __instance, bool alt, ref bool __result)
    {
        if (__instance.GetComponent<DeerLifecycle>() == null)
        {
            return true;
        }

        // alt is true for the alternate interaction, so it maps to "ride" and the plain press to
        // "follow"; the request goes out whether or not the deer is tamed.
        DeerNetwork.Request(__instance.GetComponent<ZNetView>(), alt ? "ride" : "follow");
        // Reporting true tells the caller the interaction was handled, while returning false stops
        // Harmony from running the game's Tameable.Interact.
        __result = true;
        return false;
    }
}

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInIncompatibility("modder-a.tameabledeer")]
[BepInIncompatibility("modder-b.valheim.rideabletames")]
[BepInIncompatibility("modder-c.TameableAnimals")]
[BepInIncompatibility("modder-d.ServerTaming")]
[BepInIncompatibility("modder-e.LetMeTameYou")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "evderix.fehumounts";
    public const string ModName = "FehuMounts";
    public const string ModVersion = "420.100.3";
    /// <summary>
    /// A single Harmony instance under the mod's id, so UnpatchSelf in OnDestroy removes only the
    /// patches this id applied.
    /// </summary>
    private static readonly Harmony Harmony = new(ModGuid);

    /// <summary>
    /// These entries are assigned in Awake; null! only quiets nullable warnings, so reading one
    /// before Awake throws a NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> EnableDeerTaming = null!;
    internal static ConfigEntry<bool> EnableDeerBreeding = null!;
    internal static ConfigEntry<bool> EnableDeerRiding = null!;
    internal static ConfigEntry<bool> EnableWhistle = null!;
    internal static ConfigEntry<int> MinStarsToRide = null!;
    internal static ConfigEntry<int> MaxDeerStars = null!;
    internal static ConfigEntry<float> MateRange = null!;
    internal static ConfigEntry<float> PregnancyDuration = null!;
    internal static ConfigEntry<int> MaxNearbyDeer = null!;
    internal static ConfigEntry<float> NearbyDeerRange = null!;
    internal static ConfigEntry<float> BreedingCooldown = null!;
    internal static ConfigEntry<float> WhistleRange = null!;
    internal static ConfigEntry<bool> OnlyOwnerCanSummon = null!;
    internal static ConfigEntry<bool> OnlyOwnerCommands = null!;
    internal static ConfigEntry<float> DeerFoodScanRange = null!;
    internal static ConfigEntry<bool> ManualTamingFallback = null!;
    internal static ConfigEntry<float> TamingFoodProgressPerEat = null!;
    internal static ConfigEntry<bool> UseBoarLikeTaming = null!;
    internal static ConfigEntry<float> DeerTamingDuration = null!;
    internal static ConfigEntry<float> DeerTamingTickSeconds = null!;
    internal static ConfigEntry<bool> InstantTamingPerFood = null!;
    internal static ConfigEntry<float> FollowStartDistance = null!;
    internal static ConfigEntry<float> FollowStopDistance = null!;
    internal static ConfigEntry<float> FollowTeleportDistance = null!;
    internal static ConfigEntry<bool> OnlyOwnerCanRide = null!;
    internal static ConfigEntry<bool> DebugRawFood = null!;
    internal static ConfigEntry<bool> DebugMode = null!;
    internal static ConfigEntry<bool> DebugFood = null!;
    internal static ConfigEntry<bool> DebugBreeding = null!;
    internal static ConfigEntry<bool> DebugRiding = null!;
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// ZDO keys built by StableHash, so every peer derives the same integer for the same name.
    /// </summary>
    internal static readonly int TameProgressLogHash = StableHash("FehuMounts.TameProgressLog");
    internal static readonly int OwnerHash = StableHash("FehuMounts.Owner");
    internal static readonly int OwnerNameHash = StableHash("FehuMounts.OwnerName");
    internal static readonly int IsTamedHash = StableHash("FehuMounts.IsTamed");
    internal static readonly int CommandStateHash = StableHash("FehuMounts.CommandState");
    internal static readonly int StayPositionHash = StableHash("FehuMounts.StayPosition");
    internal static readonly int BreedingCooldownHash = StableHash("FehuMounts.BreedingCooldown");
    internal static readonly int FollowHash = StableHash("FehuMounts.Follow");
    /// <summary>
    /// Used as a string key with zdo.Set in CompleteTaming rather than as a precomputed hash.
    /// </summary>
    internal const string TameProgressKey = "FehuMounts_TameProgress";

    private void Awake()
    {
        Log = Logger;
        EnableDeerTaming = Config.Bind("General", "EnableDeerTaming", true, "Enable vanilla taming behavior for Deer.");
        EnableDeerBreeding = Config.Bind("General", "EnableDeerBreeding", true, "Enable tamed Deer breeding.");
        EnableDeerRiding = Config.Bind("General", "EnableDeerRiding", true, "Enable riding for tamed Deer with enough stars.");
        EnableWhistle = Config.Bind("General", "EnableWhistle", false, "Reserved for the future Fehu Whistle phase. No whistle is registered in this build.");
        MinStarsToRide = Config.Bind("Riding", "MinStarsToRide", 2, "Minimum Deer stars required to ride.");
        MaxDeerStars = Config.Bind("Breeding", "MaxDeerStars", 5, "Maximum Deer stars produced by breeding.");
        MateRange = Config.Bind("Breeding", "MateRange", 8f, "Maximum distance between two deer that can breed.");
        PregnancyDuration = Config.Bind("Breeding", "PregnancyDuration", 120f, "Seconds before a fed breeding pair can create offspring.");
        MaxNearbyDeer = Config.Bind("Breeding", "MaxNearbyDeer", 6, "Maximum deer allowed within NearbyDeerRange before breeding stops.");
        NearbyDeerRange = Config.Bind("Breeding", "NearbyDeerRange", 20f, "Range used for breeding crowd checks.");
        BreedingCooldown = Config.Bind("Breeding", "BreedingCooldown", 300f, "Minimum seconds before the same deer can mate again.");
        WhistleRange = Config.Bind("Whistle", "WhistleRange", 80f, "Reserved for the future Fehu Whistle phase.");
        OnlyOwnerCanSummon = Config.Bind("Whistle", "OnlyOwnerCanSummon", true, "Reserved for the future Fehu Whistle phase.");
        OnlyOwnerCommands = Config.Bind("Commands", "OnlyOwnerCommands", true, "Restrict custom Deer follow/stay commands to the feeding owner.");
        DeerFoodScanRange = Config.Bind("Taming", "DeerFoodScanRange", 8f, "Range in meters used by DeerFoodConsumer to scan dropped food.");
        ManualTamingFallback = Config.Bind("Taming", "ManualTamingFallback", true, "Use ZDO-based taming progress when vanilla OnConsumedItem cannot run without MonsterAI.");
        TamingFoodProgressPerEat = Config.Bind("Taming", "TamingFoodProgressPerEat", 20f, "Percentage points of permanent taming progress granted by every eaten food item.");
        UseBoarLikeTaming = Config.Bind("Taming", "UseBoarLikeTaming", true, "Increase deer tameness slowly while it is fed and calm.");
        DeerTamingDuration = Config.Bind("Taming", "DeerTamingDuration", 1800f, "Seconds required to tame a continuously fed, calm deer.");
        DeerTamingTickSeconds = Config.Bind("Taming", "DeerTamingTickSeconds", 2f, "Server-authoritative interval for deer taming progress.");
        InstantTamingPerFood = Config.Bind("Taming", "InstantTamingPerFood", false, "Legacy behavior. Keep false for boar-like taming.");
        FollowStartDistance = Config.Bind("Commands", "FollowStartDistance", 8f, "Distance at which a following deer starts moving to its owner.");
        FollowStopDistance = Config.Bind("Commands", "FollowStopDistance", 3f, "Distance at which a following deer stops near its owner.");
        FollowTeleportDistance = Config.Bind("Commands", "FollowTeleportDistance", 80f, "Legacy key: maximum follow distance. Deer stop beyond this distance; no teleportation.");
        OnlyOwnerCanRide = Config.Bind("Riding", "OnlyOwnerCanRide", true, "Restrict riding to the deer owner.");
        DebugRawFood = Config.Bind("Debug", "DebugRawFood", false, "Write raw ItemDrop name fields for every scanned food item.");
        DebugMode = Config.Bind("Debug", "DebugMode", false, "Write general FehuMounts diagnostics to the BepInEx log.");
        DebugFood = Config.Bind("Debug", "DebugFood", false, "Write food scans and per-feed diagnostics.");
        DebugBreeding = Config.Bind("Debug", "DebugBreeding", false, "Write breeding checks and diagnostics.");
        DebugRiding = Config.Bind("Debug", "DebugRiding", false, "Write mount eligibility and riding diagnostics.");
        // Config entries are bound first, and DeerNetwork is added next; patches start running
        // only after PatchAll, so patched methods find both in place.
        DeerSettings.Bind(Config);
        gameObject.AddComponent<DeerNetwork>();
        // PatchAll without arguments applies every HarmonyPatch-attributed class in this assembly,
        // including the ones above.
        Harmony.PatchAll();
        Log.LogInfo($"{ModName} {ModVersion} RC loaded. Fehu Whistle remains disabled.");
    }

    private void OnDestroy()
    {
        Harmony.UnpatchSelf();
    }

    internal static bool IsDeer(Character? character)
    {
        // Case-sensitive exact match on the prefab name the game reports for the object; null
        // gives false.
        return character != null && Utils.GetPrefabName(character.gameObject).Equals("Deer", StringComparison.Ordinal);
    }

    internal static void PatchDeerPrefab(ZNetScene scene)
    {
        GameObject? deerPrefab = FindPrefab(scene, "Deer");
        if (deerPrefab == null)
        {
            WriteDebug("[FehuMounts] Deer prefab FAIL");
            return;
        }

        WriteDebug("[FehuMounts] Deer prefab found");
        // false marks the prefab rather than a live instance, so the runtime-only debug lines are
        // skipped.
        EnsureDeerTameable(deerPrefab, false);
    }

    internal static void EnsureDeerTameable(GameObject deer, bool isRuntimeInstance)
    {
        AnimalAI animalAi = deer.GetComponent<AnimalAI>();
        MonsterAI monsterAi = deer.GetComponent<MonsterAI>();
        BaseAI baseAi = deer.GetComponent<BaseAI>();
        Character character = deer.GetComponent<Character>();
        Tameable tameable = deer.GetComponent<Tameable>();
        Component creature = deer.GetComponent("Creature");

        // The report comes before any check, so with DebugMode on even rejected objects show which
        // components they carry.
        WriteComponentReport(animalAi, monsterAi, baseAi, creature, character, tameable);
        // A MonsterAI or a Sadle already on the deer is treated as another mod's setup, and
        // nothing is added on top of it.
        if (monsterAi != null || deer.GetComponent<Sadle>() != null)
        {
            Log.LogWarning("[FehuMounts] Conflicting deer AI/saddle detected. Disable other deer taming/riding mods.");
            return;
        }

        // Without AnimalAI there is nothing to wire the Tameable into, and without Character there
        // is no deer to tame; both return quietly.
        if (animalAi == null || character == null)
        {
            return;
        }

        if (tameable == null)
        {
            tameable = deer.AddComponent<Tameable>();
            WriteDebug("[FehuMounts] Tameable added");
        }
        else
        {
            WriteDebug("[FehuMounts] Tameable existing");
        }

        // Order matters: the Tameable is linked to the AI and tuned before the food consumer is
        // configured with it.
        AssignTameableToAnimalAi(animalAi, tameable);
        ConfigureLikeBoar(tameable);
        // The food list is rebuilt on every call, so an instance spawned after ObjectDB has loaded
        // can get foods the prefab pass could not resolve.
        List<ItemDrop> foods = BuildFoodList();
        // Each component is added only when missing, so the prefab pass and the instance pass
        // never stack duplicates; Configure, in contrast, runs on every call.
        if (deer.GetComponent<DeerLifecycle>() == null)
        {
            deer.AddComponent<DeerLifecycle>();
        }

        DeerFoodConsumer foodConsumer = deer.GetComponent<DeerFoodConsumer>() ?? deer.AddComponent<DeerFoodConsumer>();
        foodConsumer.Configure(tameable, foods);
        if (deer.GetComponent<FehuMountRideController>() == null) { deer.AddComponent<FehuMountRideController>(); }
        if (deer.GetComponent<DeerCommandController>() == null) { deer.AddComponent<DeerCommandController>(); }
        if (deer.GetComponent<DeerLoyaltyController>() == null) { deer.AddComponent<DeerLoyaltyController>(); }
        if (deer.GetComponent<DeerBreedingController>() == null)
        {
            deer.AddComponent<DeerBreedingController>();
        }

        if (deer.GetComponent<DeerVisualController>() == null)
        {
            deer.AddComponent<DeerVisualController>();
        }

        tameable.enabled = true;
        WriteDebug("[FehuMounts] Deer patch SUCCESS");
        if (isRuntimeInstance)
        {
            // hasMonsterAI is written as false because any deer with MonsterAI already returned
            // above.
            WriteDebug($"[FehuMounts] Runtime Deer patched instance={deer.name} hasTameable={tameable != null} hasMonsterAI=false consumeItems={foods.Count}");
            WriteDebug("[FehuMounts] Deer final hover should be Tameable");
            WriteDebug($"[FehuMounts] Deer has Tameable enabled={tameable.enabled}");
            WriteDebug($"[FehuMounts] Deer consumeItems count={foods.Count}");
        }
    }

    private static void ConfigureLikeBoar(Tameable tameable)
    {
        // ZNetScene.instance may be null; FindPrefab then returns null and the fixed fallback
        // below is used.
        GameObject? boarPrefab = FindPrefab(ZNetScene.instance, "Boar");
        Tameable? boar = boarPrefab?.GetComponent<Tameable>();
        if (boar != null)
        {
            tameable.m_fedDuration = boar.m_fedDuration;
            tameable.m_tamingTime = boar.m_tamingTime;
            tameable.m_tamingSpeedMultiplierRange = boar.m_tamingSpeedMultiplierRange;
            tameable.m_tamingBoostMultiplier = boar.m_tamingBoostMultiplier;
            tameable.m_tamedEffect = boar.m_tamedEffect;
            tameable.m_sootheEffect = boar.m_sootheEffect;
            tameable.m_petEffect = boar.m_petEffect;
        }
        else
        {
            // Fallback tuning when no Boar Tameable is found: 600 seconds fed, 1800 seconds taming
            // time.
            tameable.m_fedDuration = 600f;
            tameable.m_tamingTime = 1800f;
        }

        tameable.m_startsTamed = false;
        // Overrides whatever was copied or set above, clamped to at least one second: a configured
        // 0 or -5 becomes 1, while 1800 stays 1800.
        tameable.m_tamingTime = Mathf.Max(1f, DeerTamingDuration.Value);
        tameable.m_commandable = true;
        // Saddle fields are cleared so the Tameable itself offers no saddle; riding goes through
        // FehuMountRideController instead.
        tameable.m_unsummonDistance = 0f;
        tameable.m_saddle = null;
        tameable.m_saddleItem = null;
        tameable.m_dropSaddleOnDeath = false;
    }

    private static void AssignTameableToAnimalAi(AnimalAI animalAi, Tameable tameable)
    {
        if (animalAi == null || tameable == null)
        {
            return;
        }

        // m_tamable is a non-public instance field on BaseAI; if the lookup finds nothing, field
        // is null and the assignment is skipped without error.
        System.Reflection.FieldInfo? field = typeof(BaseAI).GetField("m_tamable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // The field belongs to BaseAI, so animalAi must be a BaseAI subtype for SetValue to accept
        // it.
        field?.SetValue(animalAi, tameable);
    }

    private static List<ItemDrop> BuildFoodList()
    {
        List<ItemDrop> foods = new();
        // Foods keep the order of DeerSettings.FoodNames; names that fail to resolve are dropped,
        // so the count can be below the configured count.
        foreach (string configuredFood in DeerSettings.FoodNames)
        {
            AddFood(foods, configuredFood);
        }
        WriteDebug($"[FehuMounts] Deer Tameable consumeItems count={foods.Count}");
        WriteDebug("[FehuMounts] Foods assigned: Raspberry, Blueberries, Carrot, Turnip");
        return foods;
    }

    private static void WriteComponentReport(AnimalAI? animalAi, MonsterAI? monsterAi, BaseAI? baseAi, Component? creature, Character? character, Tameable? tameable)
    {
        WriteDebug("[FehuMounts] Deer components:");
        WriteDebug("- AnimalAI " + (animalAi != null ? "FOUND" : "MISSING"));
        WriteDebug("- MonsterAI " + (monsterAi != null ? "FOUND" : "MISSING"));
        WriteDebug("- BaseAI " + (baseAi != null ? "FOUND" : "MISSING"));
        WriteDebug("- Creature " + (creature != null ? "FOUND" : "MISSING"));
        WriteDebug("- Character " + (character != null ? "FOUND" : "MISSING"));
        WriteDebug("- Tameable " + (tameable != null ? "FOUND" : "MISSING"));
        if (animalAi != null)
        {
            WriteDebug("[FehuMounts] AnimalAI found");
        }
    }

    private static void AddFood(List<ItemDrop> foods, string prefabName)
    {
        // Before ObjectDB exists, instance is null, the lookup yields null and the food is logged
        // as FAIL and left out.
        GameObject? prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        ItemDrop? itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null)
        {
            WriteDebug("[FehuMounts] Added food " + prefabName + " FAIL");
            return;
        }

        foods.Add(itemDrop);
        // prefab cannot be null here, because itemDrop was read from it and passed the null check.
        WriteDebug("[FehuMounts] Added food " + prefabName + " OK objectdb_prefab=" + prefab!.name + " drop_prefab=" + (itemDrop.m_itemData.m_dropPrefab?.name ?? "null"));
    }

    private static GameObject? FindPrefab(ZNetScene? scene, string prefabName)
    {
        if (scene == null)
        {
            return null;
        }

        // Linear scan in list order; null entries are skipped, and the first exact case-sensitive
        // name match wins.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab != null && prefab.name.Equals(prefabName, StringComparison.Ordinal))
            {
                return prefab;
            }
        }

        return null;
    }

    private static void WriteDebug(string message)
    {
        // Checks for null first, so a call before Awake binds DebugMode logs nothing instead of
        // throwing.
        if (DebugMode != null && DebugMode.Value)
        {
            Log.LogInfo(message);
        }
    }

    internal static void WriteFoodDebug(string message)
    {
        if (DebugFood.Value)
        {
            Log.LogInfo(message);
        }
    }

    internal static void WriteBreedingDebug(string message)
    {
        if (DebugBreeding.Value)
        {
            Log.LogInfo(message);
        }
    }

    internal static void WriteRidingDebug(string message)
    {
        if (DebugRiding.Value)
        {
            Log.LogInfo(message);
        }
    }


    /// <summary>
    /// A djb2-style hash. Because + binds tighter than ^, each step is hash * 33 xor ch; for "A":
    /// 5381 * 33 = 177573, xor 65 gives 177636. In C#'s default unchecked context, long strings
    /// wrap around int silently.
    /// </summary>
    internal static int StableHash(string text)
    {
        int hash = 5381;
        foreach (char ch in text)
        {
            hash = (hash << 5) + hash ^ ch;
        }

        return hash;
    }

    internal static long GetOwnerId(ZNetView view)
    {
        // 0 stands for no recorded owner, and is also returned when the view is invalid.
        return view.IsValid() ? view.GetZDO().GetLong(OwnerHash, 0L) : 0L;
    }

    internal static bool IsFehuTamed(ZNetView view, Tameable? tameable)
    {
        // Any one of three sources counts as tamed: the mod's flag, the game's tamed ZDO flag, or
        // Tameable.IsTamed. An invalid or null view gives false even if the Tameable says tamed.
        return view != null && view.IsValid() && (view.GetZDO().GetBool(IsTamedHash, false) || view.GetZDO().GetBool(ZDOVars.s_tamed, false) || (tameable != null && tameable.IsTamed()));
    }

    internal static void CompleteTaming(GameObject deer, long ownerId = 0L, string ownerName = "")
    {
        ZNetView? view = deer.GetComponent<ZNetView>();
        Tameable? tameable = deer.GetComponent<Tameable>();
        Character? character = deer.GetComponent<Character>();
        // Runs only on the server, and only where this peer owns the deer's ZDO and all three
        // components exist; otherwise the call does nothing.
        if (view == null || tameable == null || character == null || !view.IsValid() || !view.IsOwner() || !DeerNetwork.IsServer)
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        // A 0 argument falls back to the stored owner; if that is 0 too, OwnerHash is left
        // unwritten.
        if (ownerId == 0L)
        {
            ownerId = GetOwnerId(view);
        }

        if (ownerId != 0L)
        {
            zdo.Set(OwnerHash, ownerId);
        }

        // An empty or null name leaves any stored owner name unchanged.
        if (!string.IsNullOrEmpty(ownerName))
        {
            zdo.Set(OwnerNameHash, ownerName);
        }

        character.SetTamed(true);
        // Progress, the mod's flag and the game's tamed flag are all set, so each source
        // IsFehuTamed reads agrees; tameTimeLeft 0 ends any remaining vanilla taming countdown.
        zdo.Set(TameProgressKey, 100f);
        zdo.Set(IsTamedHash, true);
        zdo.Set(ZDOVars.s_tamed, true);
        zdo.Set(ZDOVars.s_tameTimeLeft, 0f);
        // A freshly tamed deer starts in Stay at its current spot with following off, until a
        // command changes it.
        zdo.Set(StayPositionHash, deer.transform.position);
        zdo.Set(CommandStateHash, "Stay");
        zdo.Set(FollowHash, false);
        DeerCommandController commands = deer.GetComponent<DeerCommandController>() ?? deer.AddComponent<DeerCommandController>();
        commands.enabled = true;
        // Stars are level minus one, floored at 0: level 3 gives 2 stars, which meets the default
        // MinStarsToRide of 2; level 1 gives 0 stars.
        int stars = Mathf.Max(0, character.GetLevel() - 1);
        // Riding is only enabled here, never disabled, so a deer below the threshold keeps its
        // controller's existing state.
        if (EnableDeerRiding.Value && stars >= MinStarsToRide.Value)
        {
            FehuMountRideController rider = deer.GetComponent<FehuMountRideController>() ?? deer.AddComponent<FehuMountRideController>();
            rider.enabled = true;
        }

        // Plays the Tameable's tamed effect at the deer, parented to its transform; when the Boar
        // was found, the effect was copied from it in ConfigureLikeBoar.
        tameable.m_tamedEffect.Create(deer.transform.position, deer.transform.rotation, deer.transform);
        Log.LogInfo($"[FehuMounts] COMPLETE TAMING deer={zdo.m_uid} owner={ownerId} stars={stars} vanillaTamed={tameable.IsTamed()}");
    }
}
