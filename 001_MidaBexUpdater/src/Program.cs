using System;
using System.IO;

namespace MidaBexUpdater;

internal sealed class Program
{
    /// <summary>
    /// Duplicates UpdaterHandoff's relative paths; the two copies must be kept identical or the
    /// installed layout and relaunch check will disagree.
    /// </summary>
    internal const string ProductionCanonicalRelative =
        @"ZensaZaControls\MidaBex\MidaBex.exe";
    internal const string BetaCanonicalRelative =
        @"ZensaZaControlsBeta\Beta ZensaZa Controls Desktop\MidaBexBeta.exe";

    private static int Main(string[] args)
    {
        var parsed = UpdaterHandoff.TryParseArgs(args);
        // Falls back to raw positional args so the log folder can still be chosen when parsing
        // fails and only an error will be logged.
        var relaunch = parsed?.RelaunchHint ?? (args.Length >= 2 ? args[1] : "");
        var installer = parsed?.InstallerPath ?? (args.Length >= 1 ? args[0] : "");
        // Decides which per-user log folder is used, before the arguments have been validated.
        var isBeta = UpdaterHandoff.IsBetaHint(relaunch, installer);
        var logRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            isBeta ? "MidaBexBeta" : "MidaBex",
            "logs");
        Directory.CreateDirectory(logRoot);
        var log = UpdaterLog.Create(Path.Combine(logRoot, "updater.log"));
        var ops = new WindowsUpdaterOperations(log);

        try
        {
            // Logging needs the log path first, so the missing-argument exit is only taken after
            // logging is set up.
            if (parsed == null)
            {
                log("ERROR missing installer path argument");
                return 2;
            }

            return UpdaterHandoff.Run(parsed, ops);
        }
        catch (Exception ex)
        {
            // Any exception escaping Run is logged and mapped to exit code 1, the same code Run
            // uses for a failed relaunch.
            log($"ERROR {ex}");
            return 1;
        }
    }

    internal static string ResolveCanonicalExe(bool beta)
    {
        return UpdaterHandoff.ResolveCanonicalExe(
            beta,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }
}
