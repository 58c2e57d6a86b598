using System.Diagnostics;
using MidaBexUpdater;

namespace MidaBex.Tests;

public sealed class UpdaterTests
{
    // The built updater, started the way DesktopUpdateOrchestrator starts it; its log folder follows
    // the local application data folder, which XDG_DATA_HOME moves on Linux.
    private static (int Exit, string Log) RunUpdater(string edition, params string[] args)
    {
        // A fresh folder per run keeps each log separate. The finally block deletes it even when
        // an assertion fails.
        var data = Directory.CreateTempSubdirectory("mbx-upd-").FullName;
        try
        {
            // Uses the host path from the environment when set, otherwise dotnet from PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(UpdaterDll());
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            psi.Environment["XDG_DATA_HOME"] = data;
            using var process = Process.Start(psi)!;
            Assert.True(process.WaitForExit(30_000), "updater did not exit");
            var log = Path.Combine(data, edition, "logs", "updater.log");
            // A missing log becomes "", so the Contains assertion fails with the expected text
            // shown.
            return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
        }
        finally
        {
            Directory.Delete(data, true);
        }
    }

    private static string UpdaterDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches the folder holding the updater
        // project.
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "001_MidaBexUpdater")))
            dir = dir.Parent;
        Assert.NotNull(dir);
        // When several builds exist, the most recently written one is used.
        return new DirectoryInfo(Path.Combine(dir.FullName, "001_MidaBexUpdater", "bin"))
            .EnumerateFiles("MidaBexUpdater.dll", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .First().FullName;
    }

    [Fact]
    public void Process_WithoutArguments_ExitsTwoAndLogsWhy()
    {
        var (exit, log) = RunUpdater("MidaBex");

        Assert.Equal(2, exit);
        Assert.Contains("ERROR missing installer path argument", log);
    }

    [Theory]
    [InlineData(false, "MidaBex")]
    [InlineData(true, "MidaBexBeta")]
    public void Process_MissingInstaller_ExitsThreeInTheEditionsLog(bool named, string edition)
    {
        // The GUID folder is never created, so the installer path can't exist.
        var installer = Path.Combine(Path.GetTempPath(), "mbx-" + Guid.NewGuid().ToString("N"), "setup.exe");
        var args = named
            ? new[] { "--installer", installer, "--relaunch-hint", "MidaBexBeta.exe", "--old-pid", "0" }
            : new[] { installer, "MidaBex.exe", "0", "1.02.05" };

        var (exit, log) = RunUpdater(edition, args);

        Assert.Equal(3, exit);
        Assert.Contains("ERROR installer not found: " + installer, log);
    }

    [Fact]
    public void TryParseArgs_NamedForm_ReadsEveryOptionInAnyOrder()
    {
        // Quotes and surrounding spaces are stripped, and the unknown --bogus is skipped without
        // consuming the next option. --canonical-exe loses to the explicit --relaunch-hint.
        var parsed = UpdaterHandoff.TryParseArgs(new[]
        {
            "--temp-dir", "\"C:\\T emp\"", "--bogus", "--old-pid", "42", "--canonical-exe", "C:\\c.exe",
            "--relaunch-hint", "C:\\r.exe", "--expected-version", "1.02.05", "--installer", " \"C:\\s e.exe\" ",
        });

        Assert.Equal(new UpdaterHandoff.UpdaterArgs("C:\\s e.exe", "C:\\r.exe", 42, "1.02.05", "C:\\T emp"), parsed);
    }

    [Theory]
    [InlineData("--canonical-exe|C:\\c.exe", "C:\\c.exe")]
    [InlineData("--relaunch-hint|C:\\r.exe|--canonical-exe|C:\\c.exe", "C:\\r.exe")]
    [InlineData("--canonical-exe|C:\\c.exe|--relaunch-hint|C:\\r.exe", "C:\\r.exe")]
    public void TryParseArgs_CanonicalExeFillsOnlyAnEmptyRelaunchHint(string options, string relaunch)
    {
        var parsed = UpdaterHandoff.TryParseArgs(("--installer|s.exe|" + options).Split('|'));

        Assert.Equal(relaunch, parsed!.RelaunchHint);
    }

    [Fact]
    public void TryParseArgs_PositionalForm_ReadsInstallerHintPidVersionTemp()
    {
        // A non-numeric pid becomes 0. Positional order is installer, hint, pid, version, temp
        // folder.
        var parsed = UpdaterHandoff.TryParseArgs(new[] { "\"s.exe\"", "r.exe", "x", "1.2.3", "tmp" });

        Assert.Equal(new UpdaterHandoff.UpdaterArgs("s.exe", "r.exe", 0, "1.2.3", "tmp"), parsed);
    }

    [Theory]
    [InlineData("")]
    [InlineData("--installer")]
    [InlineData("  ")]
    public void TryParseArgs_WithoutInstaller_IsNull(string joined)
    {
        var args = joined.Length == 0 ? Array.Empty<string>() : joined.Split('|');

        Assert.Null(UpdaterHandoff.TryParseArgs(args));
    }

    [Theory]
    [InlineData("1.02.05", "1.2.5", true)]
    [InlineData(" 1.2.3+abc ", "1.2.3", true)]
    [InlineData("1.2.3-rc1", "1.2.3", true)]
    [InlineData("1.2", "1.2.0", true)]
    [InlineData("1.2.4", "1.2.3", false)]
    [InlineData("abc", "def", false)]
    [InlineData("", "1.2.3", false)]
    public void VersionsMatch_ComparesNormalisedReleases(string? installed, string? expected, bool match)
    {
        Assert.Equal(match, UpdaterHandoff.VersionsMatch(installed, expected));
    }

    [Theory]
    [InlineData("C:\\x\\MidaBexBeta.exe", "setup.exe", true)]
    [InlineData("", "MidaBex-Beta-1.2.exe", true)]
    [InlineData("C:\\x\\MidaBex.exe", "MidaBexBetaSetup.exe", false)]
    public void IsBetaHint_ChoosesTheEdition(string hint, string installer, bool beta)
    {
        Assert.Equal(beta, UpdaterHandoff.IsBetaHint(hint, installer));
    }

    [Theory]
    [InlineData("")]
    [InlineData("other.exe")]
    public void IsForbiddenRelaunchPath_RejectsAnythingButTheCanonicalExe(string path)
    {
        // Both an empty path and a bare relative name are refused.
        Assert.True(UpdaterHandoff.IsForbiddenRelaunchPath(path, true, Path.GetTempPath(), "/pf"));
    }

    // On Windows the production row relaunches ZensaZaControls\MidaBex\MidaBex.exe, whose MidaBex
    // folder is not the legacy install.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Run_TakesItsStepsInOrder(bool beta)
    {
        // Expected order: check the installer, wait for the old pid, wait for the edition's mutex,
        // install into the canonical folder, check the canonical exe, read its version and
        // relaunch it, and delete the temp folder last.
        var ops = new Ops { Beta = beta };

        var exit = UpdaterHandoff.Run(ops.Args(oldPid: 7), ops);

        // The canonical layout is written with Windows separators, so off Windows the relaunch guard
        // refuses it after the install.
        var expected = new List<string>
        {
            "exists " + ops.Installer, "pid 7", "mutex " + (beta ? UpdaterHandoff.BetaMutexName : UpdaterHandoff.ProductionMutexName),
            "install " + ops.Installer + " /DIR=\"" + Path.GetDirectoryName(ops.Canonical) + "\"",
            "exists " + ops.Canonical,
        };
        if (OperatingSystem.IsWindows())
            expected.AddRange(new[] { "version " + ops.Canonical, "relaunch " + ops.Canonical });
        expected.Add("delete " + ops.Temp);
        Assert.Equal(OperatingSystem.IsWindows() ? UpdaterHandoff.ExitOk : UpdaterHandoff.ExitForbiddenRelaunch, exit);
        Assert.Equal(expected, ops.Calls);
        Assert.Equal("TEMP_UPDATER_CREATED path=" + ops.Temp, ops.Lines[0]);
        Assert.Contains("ENVIRONMENT=" + (beta ? "beta" : "production"), ops.Lines);
        Assert.Contains("OLD_PID_EXITED pid=7", ops.Lines);
    }

    [Theory]
    [InlineData(false, 0, true, false, 3)]
    [InlineData(true, 1, true, false, 6)]
    [InlineData(true, 0, false, false, 7)]
    [InlineData(true, 0, false, true, 7)]
    public void Run_StopsWithItsCodeAndAlwaysCleansTheTempFolder(
        bool installerExists, int installerExit, bool canonicalExists, bool deleteThrows, int code)
    {
        var ops = new Ops
        {
            InstallerExists = installerExists,
            InstallerExit = installerExit,
            CanonicalExists = canonicalExists,
            DeleteThrows = deleteThrows,
        };

        var exit = UpdaterHandoff.Run(ops.Args(oldPid: 0), ops);

        Assert.Equal(code, exit);
        Assert.Equal("delete " + ops.Temp, ops.Calls[^1]);
        // The deferred-cleanup line is logged in every row.
        Assert.Contains(ops.Lines, l => l.StartsWith("TEMP_CLEANUP_DEFERRED path=" + ops.Temp, StringComparison.Ordinal));
        Assert.Equal(code == 7, ops.Lines.Contains("CANONICAL_EXE_MISSING path=" + ops.Canonical));
    }

    [Fact]
    public void Run_InstallerThrowing_StillCleansTheTempFolder()
    {
        var ops = new Ops { InstallerThrows = true };

        // The installer's exception still propagates, but the temp folder is deleted first.
        Assert.Throws<InvalidOperationException>(() => UpdaterHandoff.Run(ops.Args(oldPid: 0), ops));
        Assert.Equal("delete " + ops.Temp, ops.Calls[^1]);
    }

    /// <summary>
    /// Fake operations that record each call in order and touch no real files or processes.
    /// </summary>
    private sealed class Ops : UpdaterHandoff.IOperations
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "mbx-ops");
        public readonly List<string> Calls = new();
        public readonly List<string> Lines = new();
        public readonly string Installer = Path.Combine(Root, "dl", "setup.exe");
        public readonly string Temp = Path.Combine(Root, "tmp");
        public bool Beta, InstallerExists = true, CanonicalExists = true, DeleteThrows, InstallerThrows;
        public int InstallerExit;

        public string Canonical => UpdaterHandoff.ResolveCanonicalExe(Beta, GetLocalAppData());

        public UpdaterHandoff.UpdaterArgs Args(int oldPid) =>
            new(Installer, Beta ? "MidaBexBeta.exe" : "MidaBex.exe", oldPid, "1.02.05", Temp);

        public bool FileExists(string path)
        {
            Calls.Add("exists " + path);
            // Any path other than the installer is treated as the canonical exe.
            return path == Installer ? InstallerExists : CanonicalExists;
        }

        public string? ReadProductVersion(string path)
        {
            Calls.Add("version " + path);
            // Normalises to 1.2.5, matching the expected 1.02.05 passed by Args.
            return "1.2.5+sha";
        }

        public bool TryWaitForPid(int pid, TimeSpan timeout, out bool alreadyExited)
        {
            Calls.Add("pid " + pid);
            // Reports a wait that succeeded rather than a process that had already exited.
            alreadyExited = false;
            return true;
        }

        public bool TryWaitForMutexReleased(string mutexName, TimeSpan timeout)
        {
            Calls.Add("mutex " + mutexName);
            return true;
        }

        public int RunInstaller(string installerPath, string arguments, string workingDirectory)
        {
            // Only the text from /DIR onward is kept, so the assertion doesn't depend on the
            // installer's other switches.
            Calls.Add("install " + installerPath + " " + arguments[(arguments.IndexOf("/DIR", StringComparison.Ordinal))..]);
            return InstallerThrows ? throw new InvalidOperationException("boom") : InstallerExit;
        }

        public bool Relaunch(string exePath)
        {
            Calls.Add("relaunch " + exePath);
            return true;
        }

        public void DeleteDirectoryBestEffort(string path)
        {
            Calls.Add("delete " + path);
            if (DeleteThrows)
                throw new IOException("locked");
        }

        /// <summary>
        /// Resolved the same way as Canonical, so the expected calls and the relaunched path agree.
        /// </summary>
        public string GetCanonicalExe(bool isBeta) => UpdaterHandoff.ResolveCanonicalExe(isBeta, GetLocalAppData());

        public string GetLocalAppData() => Path.Combine(Root, "lad");

        public string GetProgramFiles() => Path.Combine(Root, "pf");

        public void Log(string line) => Lines.Add(line);
    }
}
