/*
 * Keeps a list of absolute root directories and says whether a path resolves to one of them or
 * anything under them. MediaInspectionService passes every input through RequireAllowed before
 * touching the file. Roots come from the constructor, from AddRoot or from CreateDefault, which
 * adds the asset cache, derivatives and temp fixtures directories.
 */
using System.IO;

namespace MidaBex.Services.Media.Intelligence;

/// <summary>
/// Path allowlist for media intelligence — default excludes canvas/profile Assets and library Stinger.
/// System fixtures must live under a test-specific root added via <see cref="AddRoot"/>.
/// </summary>
public sealed class MediaPathAllowlist
{
    private readonly List<string> _roots = new();

    public MediaPathAllowlist(IEnumerable<string>? roots = null)
    {
        if (roots is not null)
        {
            foreach (var r in roots)
            {
                AddRoot(r);
            }
        }
    }

    /// <summary>Default: writable C0 cache/sandbox and temp system fixtures only.</summary>
    public static MediaPathAllowlist CreateDefault()
    {
        var allowlist = new MediaPathAllowlist();
        allowlist.AddRoot(MediaIntelligencePaths.AssetCacheDirectory);
        allowlist.AddRoot(MediaIntelligencePaths.DerivativesDirectory);
        allowlist.AddRoot(MediaIntelligencePaths.DefaultFixturesDirectory);
        return allowlist;
    }

    public IReadOnlyList<string> Roots => _roots;

    public void AddRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        try
        {
            // Relative roots are resolved against the current directory. A root already present,
            // compared without case, is not added twice, and a root that GetFullPath rejects is
            // dropped.
            var full = Path.GetFullPath(root.Trim());
            if (!_roots.Any(r => string.Equals(r, full, StringComparison.OrdinalIgnoreCase)))
            {
                _roots.Add(full);
            }
        }
        catch
        {
            // ignore bad roots
        }
    }

    public bool IsAllowed(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Resolving ".." segments first means "root\..\other" is judged by where it really
            // points.
            var full = Path.GetFullPath(path);

            foreach (var root in _roots)
            {
                // Adding a separator stops sibling matches: a root of C:\cache gives "C:\cache\",
                // which does not match C:\cache2\a.mp4. A path equal to the root itself is also
                // allowed.
                var rootSlash = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    public string RequireAllowed(string path)
    {
        if (!IsAllowed(path))
        {
            throw new InvalidOperationException($"Path is outside media intelligence allowlist: {path}");
        }

        // Returns the resolved full path, so callers work with the same form that was checked.
        return Path.GetFullPath(path);
    }
}
