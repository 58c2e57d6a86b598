/*
 * Writes one-line, timestamped diagnostic entries to per-channel text files in one folder, and
 * runs every file operation under a single lock. Each public Log method goes through Append, which
 * flattens line breaks, rotates an oversized file into a zip archive, writes a session header if
 * the file is empty, and then appends the entry. Warn and Error entries are also copied to
 * issues.log. Rotation and header tracking work together: rotating empties the file and forgets
 * its header, so the next write starts it again. Write failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MidaBex.Services;

/// <summary>
/// Append-only diagnostic text logs in the app data folder (not truncated on each launch).
/// </summary>
public sealed class DiagnosticFileLogger
{
    /// <summary>Rotate when a file exceeds this size before the next append (2 MiB).</summary>
    public const long DefaultMaxBytesBeforeRotate = 2 * 1024 * 1024;

    private readonly string _appDataDir;
    /// <summary>
    /// Size threshold in bytes. Zero or negative turns rotation off, because MaybeRotate returns
    /// early for those values.
    /// </summary>
    private readonly long _maxBytesBeforeRotate;
    /// <summary>
    /// Guards the file operations and the header set, which is not thread-safe, so calls on this
    /// instance run one at a time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// File names whose header check is already done for this instance, compared
    /// case-insensitively. An entry is removed when its file is rotated.
    /// </summary>
    private readonly HashSet<string> _sessionHeadersWritten = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Logger-managed files: header line with version + session UTC when empty/new.</summary>
    public static readonly string[] ActiveLogFileNames =
    [
        "runtime.log",
        "chat.log",
        "chatPayload.log",
        "twitchIrcRaw.log",
        "overlay.log",
        "asset.log",
        "rf.log",
        "screenevent.log",
        "issues.log",
        "update.log",
        "http.log",
    ];

    public DiagnosticFileLogger(string appDataDir, long maxBytesBeforeRotate = DefaultMaxBytesBeforeRotate)
    {
        // A null folder throws here at construction, not on the first write, where the exception
        // would be swallowed.
        _appDataDir = appDataDir ?? throw new ArgumentNullException(nameof(appDataDir));
        _maxBytesBeforeRotate = maxBytesBeforeRotate;
    }

    /// <summary>
    /// Creates the diagnostics folder and empty active log files, writing a session header when a file has
    /// no bytes yet. Never throws; failures are swallowed like other logger entry points.
    /// </summary>
    public void EnsureAllActiveLogFilesExist()
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_appDataDir);
                foreach (var fileName in ActiveLogFileNames)
                {
                    var path = Path.Combine(_appDataDir, fileName);
                    // Uses the same rotate-then-header order as Append, so a file already past the
                    // limit is archived and restarted with a header before anything new is logged
                    // to it.
                    MaybeRotate(path, fileName);
                    EnsureSessionHeader(path, fileName);
                }
            }
        }
        catch
        {
            // best-effort
        }
    }

    public void LogRuntime(DiagnosticSeverity severity, string message)
        => Append("runtime.log", "RUNTIME", severity, message);

    public void LogChat(DiagnosticSeverity severity, string message)
        => Append("chat.log", "CHAT", severity, message);

    public void LogChatPayload(DiagnosticSeverity severity, string message)
        => Append("chatPayload.log", "PAYLOAD", severity, message);

    public void LogTwitchIrcRaw(DiagnosticSeverity severity, string message)
        => Append("twitchIrcRaw.log", "TWITCH", severity, message);

    public void LogOverlay(DiagnosticSeverity severity, string message)
        => Append("overlay.log", "OVERLAY", severity, message);

    public void LogAsset(DiagnosticSeverity severity, string message)
        => Append("asset.log", "ASSET", severity, message);

    public void LogRaidFollow(DiagnosticSeverity severity, string message)
        => Append("rf.log", "RF", severity, message);

    public void LogScreenEvent(DiagnosticSeverity severity, string message)
        => Append("screenevent.log", "SCREEN", severity, message);

    public void LogUpdate(DiagnosticSeverity severity, string message)
        => Append("update.log", "UPDATE", severity, message);

    public void LogHttp(DiagnosticSeverity severity, string message)
        => Append("http.log", "HTTP", severity, message);

    private void Append(string fileName, string channel, DiagnosticSeverity severity, string message)
    {
        try
        {
            // Line breaks become spaces so each entry stays on one physical line: "a\r\nb\nc"
            // becomes "a b c". A null message logs as empty.
            var safe = (message ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            lock (_lock)
            {
                Directory.CreateDirectory(_appDataDir);
                var path = Path.Combine(_appDataDir, fileName);
                // Rotation must come before the header check, because rotation empties the file
                // and clears its header flag, so the header is rewritten before the new entry.
                MaybeRotate(path, fileName);
                EnsureSessionHeader(path, fileName);
                // Severity is padded to five characters and the channel is left-aligned in eight,
                // so "RF" becomes "RF" plus six spaces and the columns line up across files.
                var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fffZ} [{FormatSeverity(severity)}] [{channel,-8}] {safe}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);

                if (severity is DiagnosticSeverity.Warn or DiagnosticSeverity.Error)
                {
                    // AppendIssue takes no lock itself and relies on this caller still holding it,
                    // so the mirror line follows the original entry with no other write in
                    // between.
                    AppendIssue(channel, severity, safe);
                }
            }
        }
        catch
        {
            // best-effort
        }
    }

    private void EnsureSessionHeader(string path, string fileName)
    {
        // Once checked, a file is not examined again until rotation removes its entry.
        if (_sessionHeadersWritten.Contains(fileName))
            return;
        // A file that already has content from an earlier run is marked done without a header, so
        // headers appear only at the top of a new or emptied file.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            _sessionHeadersWritten.Add(fileName);
            return;
        }

        _sessionHeadersWritten.Add(fileName);
        var header = $"# {"ZensaZa Controls"} {AppInfo.Version} | session {DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss}Z{Environment.NewLine}";
        File.AppendAllText(path, header, Encoding.UTF8);
    }

    /// <summary>
    /// Writes the same formatted entry to issues.log, with its own rotation and header handling.
    /// Failures here are ignored separately.
    /// </summary>
    private void AppendIssue(string channel, DiagnosticSeverity severity, string message)
    {
        try
        {
            var issuesPath = Path.Combine(_appDataDir, "issues.log");
            MaybeRotate(issuesPath, "issues.log");
            EnsureSessionHeader(issuesPath, "issues.log");
            var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fffZ} [{FormatSeverity(severity)}] [{channel,-8}] {message}{Environment.NewLine}";
            File.AppendAllText(issuesPath, line, Encoding.UTF8);
        }
        catch
        {
            // ignore mirror failures
        }
    }

    private void MaybeRotate(string path, string logicalName)
    {
        if (_maxBytesBeforeRotate <= 0 || !File.Exists(path))
            return;

        var len = new FileInfo(path).Length;
        // With the default 2 MiB, a file of exactly 2,097,152 bytes is rotated and one byte less
        // is not. The check runs before appending, so a file can grow past the limit by one entry.
        if (len < _maxBytesBeforeRotate)
            return;

        var archiveDir = Path.Combine(_appDataDir, "logs", "archive");
        Directory.CreateDirectory(archiveDir);
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var baseName = Path.GetFileNameWithoutExtension(logicalName);
        var zipPath = Path.Combine(archiveDir, $"{baseName}_{stamp}.zip");

        var attempt = 0;
        // If the timestamped name already exists, suffixes _1, _2 and so on are tried, up to 50,
        // giving names such as chat_<stamp>_1.zip.
        while (File.Exists(zipPath) && attempt < 50)
        {
            attempt++;
            zipPath = Path.Combine(archiveDir, $"{baseName}_{stamp}_{attempt}.zip");
        }

        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(path, Path.GetFileName(path), CompressionLevel.Optimal);
        }

        // Truncates the file in place instead of deleting it, then forgets the header flag so the
        // next EnsureSessionHeader writes a fresh header.
        File.WriteAllText(path, string.Empty);
        _sessionHeadersWritten.Remove(logicalName);
    }

    /// <summary>
    /// Unknown values fall back to INFO. Every label is five characters wide.
    /// </summary>
    private static string FormatSeverity(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Info => "INFO ",
        DiagnosticSeverity.Warn => "WARN ",
        DiagnosticSeverity.Error => "ERROR",
        _ => "INFO ",
    };
}
