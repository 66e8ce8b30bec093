/*
 * Binds the mod's own config entries and syncs a fixed list of shared entries from server to
 * clients. The server sends each value as an invariant-culture string. A client with the same
 * ModVersion parses the whole packet, sets its own values aside once, and applies the server's
 * values without saving them to disk. RestoreLocal puts the saved values back and clears
 * ClientReady, which a client needs before DeerNetwork.Request will send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace FehuMounts;

internal static class DeerSettings
{
    private static ConfigFile _config;
    private static readonly Dictionary<ConfigEntryBase, object> LocalValues =
        new();

    internal static bool ClientReady;
    /// <summary>
    /// False while a menu, the console, text input, the inventory or a store is open, or while chat
    /// has focus.
    /// </summary>
    internal static bool InputAllowed => !Menu.IsVisible()
        && !Console.IsVisible() && !TextInput.IsVisible()
        && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
        && (Chat.instance == null || !Chat.instance.HasFocus());

    internal static ConfigEntry<string> Foods;
    internal static ConfigEntry<float> GrowthSeconds;
    internal static ConfigEntry<bool> ProtectFawns;
    internal static ConfigEntry<float> WalkSpeed;
    internal static ConfigEntry<float> RunSpeed;

    /// <summary>
    /// Splits on commas, trims, and drops blanks and duplicates, so " Carrot, ,Carrot,Turnip" gives
    /// Carrot and Turnip.
    /// </summary>
    internal static string[] FoodNames => Foods.Value.Split(',')
        .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct()
        .ToArray();

    internal static void Bind(ConfigFile config)
    {
        _config = config;
        Foods = config.Bind("Taming", "DeerFoods",
            "Raspberry,Blueberries,Carrot,Turnip,Mushroom,Cloudberry,Onion",
            "Exact food prefab IDs, comma separated. Server controls gameplay.");
        GrowthSeconds = config.Bind("Breeding", "FawnGrowthSeconds", 2000f,
            new ConfigDescription(
                "Loaded, server-simulated seconds needed for a fawn to grow up.",
                new AcceptableValueRange<float>(60f, 86400f)));
        ProtectFawns = config.Bind("Breeding", "ProtectFawns", true,
            "Protect fawns from the butcher knife. Does not protect against enemies.");
        WalkSpeed = config.Bind("Riding", "WalkSpeed", 5f,
            new ConfigDescription(
                "Mounted walk/jog speed before star and loyalty bonuses.",
                new AcceptableValueRange<float>(1f, 12f)));
        RunSpeed = config.Bind("Riding", "RunSpeed", 10f,
            new ConfigDescription(
                "Mounted gallop speed before star and loyalty bonuses.",
                new AcceptableValueRange<float>(1f, 20f)));
        var migrated = config.Bind("Migration",
            "LegacySettingsMigrated", false,
            "Internal: legacy settings have been considered once.");
        // The legacy General/MinStarsToRide value is copied only while Riding/MinStarsToRide still
        // holds its default of 2 and the legacy value differs; the flag then stops this running
        // again.
        if (!migrated.Value)
        {
            var oldMinimum = config.Bind("General", "MinStarsToRide", 2,
                "Legacy key. Use Riding/MinStarsToRide.");
            if (Plugin.MinStarsToRide.Value == 2
                && oldMinimum.Value != 2)
                Plugin.MinStarsToRide.Value = oldMinimum.Value;
            migrated.Value = true;
        }
    }

    /// <summary>
    /// This array's order is the wire format. Publish and Receive both walk it, so adding or
    /// reordering entries needs a new ModVersion.
    /// </summary>
    private static ConfigEntryBase[] Shared => new ConfigEntryBase[]
    {
        Plugin.EnableDeerTaming, Plugin.EnableDeerBreeding,
        Plugin.EnableDeerRiding, Plugin.MinStarsToRide, Plugin.MaxDeerStars,
        Plugin.MateRange, Plugin.PregnancyDuration, Plugin.MaxNearbyDeer,
        Plugin.NearbyDeerRange, Plugin.BreedingCooldown,
        Plugin.DeerFoodScanRange, Plugin.TamingFoodProgressPerEat,
        Plugin.UseBoarLikeTaming, Plugin.DeerTamingDuration,
        Plugin.DeerTamingTickSeconds, Plugin.InstantTamingPerFood,
        Plugin.FollowStartDistance, Plugin.FollowStopDistance,
        Plugin.FollowTeleportDistance, Plugin.OnlyOwnerCommands,
        Plugin.OnlyOwnerCanRide, Foods, GrowthSeconds, ProtectFawns,
        WalkSpeed, RunSpeed
    };

    internal static void Publish()
    {
        var packet = new ZPackage();
        // Receive checks this version, so clients of another build drop every settings packet.
        packet.Write(Plugin.ModVersion);
        // Values go out in Shared order as invariant-culture text, so a decimal point stays a
        // point whatever the client's locale.
        foreach (var entry in Shared)
            packet.Write(Convert.ToString(entry.BoxedValue,
                CultureInfo.InvariantCulture));
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "FehuMounts.SettingsV110",
            packet);
    }

    internal static void Receive(long sender, ZPackage packet)
    {
        // Accepted only on a client, only from the server peer, and only up to 8192 bytes.
        if (DeerNetwork.IsServer || ZNet.instance == null
            || sender != ZNet.instance.GetServerPeer()?.m_uid
            || packet.Size() > 8192)
            return;
        try
        {
            if (packet.ReadString() != Plugin.ModVersion)
            {
                ClientReady = false;
                Plugin.Log.LogWarning("[FehuMounts] Server/client version mismatch. Install the same FehuMounts build.");
                return;
            }
            var entries = Shared;
            var values = new object[entries.Length];
            // Every value is parsed before any is applied, so a bad or non-finite value leaves all
            // settings unchanged.
            for (var index = 0; index < entries.Length; index++)
            {
                values[index] = Convert.ChangeType(packet.ReadString(),
                    entries[index].SettingType,
                    CultureInfo.InvariantCulture);
                if (values[index] is float number && !DeerRules.IsFinite(number))
                    return;
            }
            var save = _config.SaveOnConfigSet;
            // Saving is paused so server values change the live entries without being written to
            // the local config file.
            _config.SaveOnConfigSet = false;
            try
            {
                for (var index = 0; index < entries.Length; index++)
                {
                    // Only the first server value for an entry records the local one, so repeated
                    // packets never overwrite the player's own setting.
                    if (!LocalValues.ContainsKey(entries[index]))
                        LocalValues.Add(entries[index], entries[index].BoxedValue);
                    entries[index].BoxedValue = values[index];
                }
                ClientReady = true;
            }
            finally
            {
                _config.SaveOnConfigSet = save;
            }
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("[FehuMounts] Settings rejected: "
                + error.Message);
        }
    }

    internal static void RestoreLocal()
    {
        var save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try
        {
            // Writes each saved local value back, then clears the store and ClientReady even if a
            // write throws.
            foreach (var item in LocalValues)
                item.Key.BoxedValue = item.Value;
        }
        finally
        {
            _config.SaveOnConfigSet = save;
            LocalValues.Clear();
            ClientReady = false;
        }
    }
}
