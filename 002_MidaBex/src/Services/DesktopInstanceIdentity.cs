/*
 * Creates and checks the identifier stored in DesktopSettings.DesktopInstanceId. IsValid judges
 * the trimmed value. Ensure keeps a valid id, storing it trimmed, and otherwise replaces it with a
 * new 32-character hex GUID. It returns true only when it replaced the id, so callers can tell
 * that the settings changed.
 */
using MidaBex.Models;

namespace MidaBex.Services;

/// <summary>
/// Canonical desktop_instance_id contract:
/// - 8..64 chars
/// - letters, digits, hyphen and underscore only
/// - preferred generation: Guid.NewGuid().ToString("N")
/// </summary>
public static class DesktopInstanceIdentity
{
    public const int MinLength = 8;
    public const int MaxLength = 64;

    public static string CreateNew() => Guid.NewGuid().ToString("N");

    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var trimmed = value.Trim();
        if (trimmed.Length is < MinLength or > MaxLength)
            return false;
        foreach (var c in trimmed)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, not only ASCII ones.
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                return false;
        }
        return true;
    }

    public static bool Ensure(DesktopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (IsValid(settings.DesktopInstanceId))
        {
            settings.DesktopInstanceId = settings.DesktopInstanceId.Trim();
            return false;
        }

        settings.DesktopInstanceId = CreateNew();
        return true;
    }

    public static string Normalize(string? value) => IsValid(value) ? value!.Trim() : string.Empty;
}
