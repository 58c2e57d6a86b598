/*
 * Orders version strings by major, minor and patch, then ranks a version without a prerelease
 * suffix above one with it, then compares prerelease labels ordinally ignoring case and finally
 * their numbers. Compare returns a negative, zero or positive value like CompareTo.
 */
using System.Text.RegularExpressions;

namespace MidaBex.Services;

/// <summary>SemVer-like compare: stable outranks prerelease with the same core; prerelease labels are numeric tuples.</summary>
public static class DesktopVersionComparer
{
    /// <summary>
    /// Anchored only at the start, so trailing text is ignored. A suffix counts only in
    /// label.number form: "1.2.3-beta" parses as stable 1.2.3, and a leading "v" makes the match
    /// fail.
    /// </summary>
    private static readonly Regex CoreAndPre = new(
        @"^\s*(\d+)\.(\d+)\.(\d+)(?:-([A-Za-z0-9]+)\.(\d+))?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static int Compare(string left, string right)
    {
        var (lMa, lMi, lPa, lPreLabel, lPreNum) = Parse(left);
        var (rMa, rMi, rPa, rPreLabel, rPreNum) = Parse(right);
        if (lMa != rMa) return lMa.CompareTo(rMa);
        if (lMi != rMi) return lMi.CompareTo(rMi);
        if (lPa != rPa) return lPa.CompareTo(rPa);
        // Example: "1.2.3" against "1.2.3-beta.4" gives 1, and "1.2.3-beta.10" against
        // "1.2.3-beta.9" gives 1 because the number is compared as an integer.
        if (lPreLabel == null && rPreLabel == null) return 0;
        if (lPreLabel == null) return 1;
        if (rPreLabel == null) return -1;
        var cmp = string.Compare(lPreLabel, rPreLabel, StringComparison.OrdinalIgnoreCase);
        if (cmp != 0) return cmp;
        return lPreNum.CompareTo(rPreNum);
    }

    /// <summary>
    /// An unmatched string parses as stable 0.0.0. A digit group beyond the int range makes
    /// int.Parse throw OverflowException.
    /// </summary>
    private static (int ma, int mi, int pa, string? preLabel, int preNum) Parse(string? value)
    {
        var s = value ?? "";
        var m = CoreAndPre.Match(s);
        if (!m.Success)
            return (0, 0, 0, null, 0);
        var ma = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var mi = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        var pa = int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (!m.Groups[4].Success)
            return (ma, mi, pa, null, 0);
        var label = m.Groups[4].Value;
        var preNum = int.Parse(m.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture);
        return (ma, mi, pa, label, preNum);
    }
}
