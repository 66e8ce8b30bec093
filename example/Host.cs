using System;
using System.Collections.Generic;
using System.Globalization;
using FehuMounts;
using UnityEngine;

/// <summary>
/// The host's part: loads the plug-in as the mod loader does, starts the stand-in world as the
/// server with one local player, and carries out the player's commands. Deer are numbered from 1
/// in the order they appear in the world.
/// </summary>
public sealed class Host
{
    public readonly Player Player;
    public readonly List<Character> Deer = new();

    public Host()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("ZNet").AddComponent<ZNet>();
        // The constructor sets ZRoutedRpc.instance, so the new object need not be kept.
        new ZRoutedRpc();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("TextInput").AddComponent<TextInput>();
        Player = new GameObject("Player").AddComponent<Player>();
        // Player.Update reacts to keys only for m_localPlayer.
        Player.m_localPlayer = Player;
    }

    public void Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            Do(words);
        }
        catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException or NullReferenceException)
        {
            Print($"Cannot do '{line}': {error.Message}");
        }
        // Runs even after a failed command; entries are never removed, so a deer's number stays
        // fixed.
        foreach (var character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (Utils.GetPrefabName(character.gameObject) == "Deer" && !Deer.Contains(character))
            {
                Deer.Add(character);
                // Level 1 means no stars: "spawn 2 10 5" sets level 3 and prints 2 stars.
                Print($"Deer {Deer.Count} appeared at {character.transform.position}, {character.GetLevel() - 1} stars");
            }
        }
    }

    private void Do(string[] words)
    {
        // An empty line falls through to the help text.
        switch (words.Length > 0 ? words[0] : "")
        {
            case "spawn":
                var deer = UnityEngine.Object.Instantiate(ZNetScene.instance!.GetPrefab("Deer")!, At(words, 2), Quaternion.identity);
                deer.GetComponent<Character>().SetLevel(int.Parse(words[1]) + 1);
                break;
            case "drop":
                var item = UnityEngine.Object.Instantiate(ObjectDB.instance!.GetItemPrefab(words[1])!, At(words, 2), Quaternion.identity).GetComponent<ItemDrop>();
                item.m_itemData.m_stack = words.Length > 4 ? int.Parse(words[4]) : 1;
                Print($"Dropped {item.m_itemData.m_stack} {words[1]} at {item.transform.position}");
                break;
            case "goto":
                Player.transform.position = At(words, 1);
                Print($"Player at {Player.transform.position}");
                break;
            case "look":
                var target = Find(words[1]);
                Player.m_hovering = target.gameObject;
                var way = target.transform.position - Player.transform.position;
                // Flattened so the look direction stays horizontal; standing on the deer's spot
                // keeps the old direction.
                way.y = 0f;
                if (way.sqrMagnitude > 0f) Player.m_lookDir = way.normalized;
                Print(target.GetComponent<Hoverable>()?.GetHoverText() ?? target.name);
                break;
            case "press":
                Input.Press(Key(words[1]));
                Engine.Frame();
                break;
            case "hold":
            case "release":
                Input.Hold(Key(words[1]), words[0] == "hold");
                break;
            case "type":
                // The words are rejoined with single spaces; with no prompt open, Answer does
                // nothing.
                TextInput.instance!.Answer(string.Join(' ', words[1..]));
                break;
            case "hit":
                var victim = Find(words[2]);
                // Set before Damage so code reading GetCurrentWeapon during the hit sees this
                // item; the damage itself is HitData's default 10.
                Player.m_rightItem = ObjectDB.instance!.GetItemPrefab(words[1])!.GetComponent<ItemDrop>().m_itemData;
                var health = victim.GetHealth();
                victim.Damage(new HitData { m_attacker = Player });
                Print($"Deer {words[2]} health {health} -> {victim.GetHealth()}");
                break;
            case "wait":
                Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "where":
                Print($"Player at {Player.transform.position}");
                for (var index = 0; index < Deer.Count; index++)
                {
                    var each = Deer[index];
                    // A destroyed deer compares equal to null and is reported as gone under its
                    // old number.
                    Print(each == null ? $"Deer {index + 1} gone" : $"Deer {index + 1} at {each.transform.position}, level {each.GetLevel()}, {(each.IsTamed() ? "tamed" : "wild")}, scale {each.transform.localScale.x:0.00}");
                }
                foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    Print($"{drop.m_itemData.m_stack} {Utils.GetPrefabName(drop.gameObject)} at {drop.transform.position}");
                break;
            default:
                Print("Commands: spawn STARS X Z, drop ITEM X Z [COUNT], goto X Z, look N, press KEY, hold KEY, release KEY, type TEXT, hit ITEM N, wait SECONDS, where");
                break;
        }
    }

    /// <summary>
    /// "goto 3 4" gives (3, 0, 4); invariant culture keeps '.' as the decimal point in every
    /// locale.
    /// </summary>
    private static Vector3 At(string[] words, int index) => new(float.Parse(words[index], CultureInfo.InvariantCulture), 0f, float.Parse(words[index + 1], CultureInfo.InvariantCulture));

    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    private Character Find(string number)
    {
        // "look 1" is Deer[0]; "look 0" asks for index -1 and throws.
        var deer = Deer[int.Parse(number) - 1];
        return deer != null ? deer : throw new ArgumentException($"deer {number} is gone");
    }

    private static void Print(string text) => System.Console.WriteLine(text);
}
