#nullable enable

using System;
using System.IO;

namespace MidaBex.Services.Media;

/// <summary>
/// Normalizes a filesystem path or file URI string to a local path and verifies the file exists.
/// Used before engine selection: missing local assets must not enter the GStreamer path.
/// </summary>
public static class LocalMediaPath
{
    public static bool TryResolveExistingFile(string? pathOrUri, out string localFsPath)
    {
        localFsPath = string.Empty;
        // Null, empty or whitespace input returns false with an empty path.
        if (string.IsNullOrWhiteSpace(pathOrUri))
            return false;

        try
        {
            var t = pathOrUri.Trim();
            // The "file:" prefix is checked before rooted paths so that file URIs are converted to
            // local paths rather than rejected.
            if (t.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                var u = new Uri(t);
                localFsPath = Path.GetFullPath(u.LocalPath);
            }
            else if (Path.IsPathRooted(t))
                localFsPath = Path.GetFullPath(t);
            else if (Uri.TryCreate(t, UriKind.Absolute, out var u2) && u2.IsFile)
                localFsPath = Path.GetFullPath(u2.LocalPath);
            else
                return false;

            // The path can be set while this returns false, so callers should trust the path only
            // on a true result.
            return File.Exists(localFsPath);
        }
        catch
        {
            // Malformed URIs and invalid path characters end here with the out value reset.
            localFsPath = string.Empty;
            return false;
        }
    }
}
