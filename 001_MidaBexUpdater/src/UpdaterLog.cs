using System;
using System.IO;
using System.Text;

namespace MidaBexUpdater;

internal static class UpdaterLog
{
    internal static Action<string> Create(string logPath)
    {
        return line =>
        {
            // Each line is stamped in UTC ISO 8601. Logging errors are swallowed so they never
            // fail the update.
            var stamped = $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}";
            try
            {
                File.AppendAllText(logPath, stamped, Encoding.UTF8);
            }
            catch
            {
            }
        };
    }
}
