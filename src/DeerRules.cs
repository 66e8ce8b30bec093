/*
 * Holds pure rule functions with no game state, used by the lifecycle, network and settings code.
 */
namespace FehuMounts;

internal static class DeerRules
{
    public static float SpeedMultiplier(int stars)
    {
        return stars >= 5 ? 1.35f : stars == 4 ? 1.25f : stars == 3 ? 1.15f : 1f;
    }

    public static int OffspringStars(int first, int second, double roll,
        int maximum)
    {
        var low = System.Math.Min(first, second);
        var high = System.Math.Max(first, second);
        // With parents of 1 and 3 stars, a roll below 0.7 gives 1, below 0.95 gives 3, and
        // otherwise 4; the result is then clamped between 0 and maximum.
        var stars = roll < .7 ? low
            : roll < .95 ? high
            : high + 1;
        return System.Math.Max(0, System.Math.Min(maximum, stars));
    }

    public static bool MayUse(long owner, long player)
    {
        return player != 0L && (owner == 0L || owner == player);
    }

    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static float PregnancyRemaining(float remaining, float seconds)
    {
        // A positive value never drops to zero: 0.5 seconds left minus 1.2 yields 0.001, the floor
        // that marks a due birth.
        return remaining <= 0f
            ? 0f
            : System.Math.Max(.001f, remaining
                - System.Math.Max(0f, seconds));
    }

    public static bool CanGiveBirth(int population, int maximum)
    {
        return population < System.Math.Max(2, maximum);
    }

    public static string CleanName(string value)
    {
        var text = new System.Text.StringBuilder();
        foreach (var letter in value ?? "")
        {
            // Control characters and angle brackets are skipped; scanning stops at 20 kept
            // characters, and the trim can shorten the result further.
            if (!char.IsControl(letter) && letter is not '<' and not '>')
                text.Append(letter);
            if (text.Length == 20)
                break;
        }
        return text.ToString().Trim();
    }

    public static float Stamina(float current, float maximum, float seconds,
        bool sprinting, int stars)
    {
        // At 5 stars, 160 stamina lasts about 15 seconds of sprinting; regeneration is 10 per
        // second at every star level.
        var drain = stars >= 5 ? 10.5f
            : stars == 4 ? 12.75f
            : 15f;
        var change = (sprinting ? -drain : 10f) * System.Math.Max(0f, seconds);
        return System.Math.Max(0f,
            System.Math.Min(maximum, current + change));
    }
}
