namespace NODE.Core.Helpers;

/// <summary>
/// Puts plugin version strings into one form and orders them.
/// </summary>
public static class PluginVersionsHelper
{
    /// <summary>
    /// Trims, drops a leading "v" and, for purely numeric versions, writes every part without
    /// leading zeros and with at least three parts, so "v1.02" and "1.2.0.0" both give "1.2.0".
    /// Anything else is only trimmed.
    /// </summary>
    public static string NormalizeVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return version?.Trim() ?? string.Empty;
        }

        string trimmed = version.Trim();
        if (trimmed.Length > 1 && (trimmed[0] == 'v' || trimmed[0] == 'V') && char.IsDigit(trimmed[1]))
        {
            trimmed = trimmed.Substring(1);
        }

        string[] parts = trimmed.Split('.');
        var numbers = new List<long>();
        foreach (string part in parts)
        {
            if (!long.TryParse(part.Trim(), out long number) || number < 0)
            {
                return trimmed;
            }
            numbers.Add(number);
        }

        while (numbers.Count > 3 && numbers[^1] == 0)
        {
            numbers.RemoveAt(numbers.Count - 1);
        }
        while (numbers.Count < 3)
        {
            numbers.Add(0);
        }

        return string.Join(".", numbers);
    }

    /// <summary>
    /// True when version a is newer than version b. Parts are compared one by one, as numbers
    /// where both are numbers and as text otherwise; a missing part counts as 0.
    /// </summary>
    public static bool CompareVersions(string a, string b)
    {
        string[] partsA = NormalizeVersion(a).Split('.');
        string[] partsB = NormalizeVersion(b).Split('.');
        int count = Math.Max(partsA.Length, partsB.Length);

        for (int i = 0; i < count; i++)
        {
            string partA = i < partsA.Length ? partsA[i] : "0";
            string partB = i < partsB.Length ? partsB[i] : "0";

            int result;
            if (long.TryParse(partA, out long numberA) && long.TryParse(partB, out long numberB))
            {
                result = numberA.CompareTo(numberB);
            }
            else
            {
                result = string.Compare(partA, partB, StringComparison.OrdinalIgnoreCase);
            }

            if (result != 0)
            {
                return result > 0;
            }
        }

        return false;
    }
}
