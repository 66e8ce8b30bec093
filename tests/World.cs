using System.IO;
using BepInEx;
using FehuMounts;
using UnityEngine;
using Xunit;

// The plug-in and the world are static: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FehuMounts.Tests;

/// <summary>
/// A new stand-in world through the example's host, with a config folder of its own.
/// </summary>
internal static class World
{
    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg");

    internal static Host Start(string? config = null, bool sameFolder = false)
    {
        Engine.Reset();
        if (!sameFolder) Paths.ConfigPath = Directory.CreateTempSubdirectory("fehu").FullName;
        if (config != null) File.WriteAllText(ConfigFile, config);
        return new Host();
    }

    /// <summary>
    /// Spawns a deer and tames it as the plug-in does, with that owner (0: none), then runs its
    /// first frame.
    /// </summary>
    internal static Character Tamed(Host host, int stars, int x, int z, long owner)
    {
        host.Execute($"spawn {stars} {x} {z}");
        var deer = host.Deer[^1];
        Plugin.CompleteTaming(deer.gameObject, owner, owner == host.Player.GetPlayerID() ? host.Player.GetPlayerName() : "");
        Engine.Frame();
        return deer;
    }

    internal static ZDO Zdo(Character deer) => deer.GetComponent<ZNetView>().GetZDO();
}
