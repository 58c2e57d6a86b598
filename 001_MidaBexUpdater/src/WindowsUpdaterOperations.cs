using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MidaBexUpdater;

/// <summary>
/// Real Windows operations behind IOperations. Failures are mostly swallowed and reported as
/// success or null.
/// </summary>
internal sealed class WindowsUpdaterOperations : UpdaterHandoff.IOperations
{
    private readonly Action<string> _log;

    public WindowsUpdaterOperations(Action<string> log)
    {
        _log = log;
    }

    public bool FileExists(string path) => File.Exists(path);

    public string? ReadProductVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return info.ProductVersion;
        }
        catch
        {
            return null;
        }
    }

    public bool TryWaitForPid(int pid, TimeSpan timeout, out bool alreadyExited)
    {
        alreadyExited = false;
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited)
            {
                alreadyExited = true;
                return true;
            }

            // The clamp keeps very long timeouts within WaitForExit's int range and never uses 0,
            // which would return at once.
            var exited = process.WaitForExit((int)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue));
            return exited;
        }
        catch (ArgumentException)
        {
            alreadyExited = true;
            return true;
        }
        catch (InvalidOperationException)
        {
            alreadyExited = true;
            return true;
        }
        catch (Exception ex)
        {
            _log($"WARN wait_pid_failed pid={pid} {ex.GetType().Name}: {ex.Message}");
            alreadyExited = true;
            return true;
        }
    }

    public bool TryWaitForMutexReleased(string mutexName, TimeSpan timeout)
    {
        try
        {
            // A mutex that does not exist means no instance is running.
            if (!Mutex.TryOpenExisting(mutexName, out var mutex))
                return true;

            using (mutex)
            {
                try
                {
                    // Holding the mutex proves the previous owner let go. It is released at once
                    // so the relaunched app can take it.
                    if (!mutex.WaitOne(timeout))
                        return false;
                    try
                    {
                        mutex.ReleaseMutex();
                    }
                    catch
                    {
                    }
                    return true;
                }
                catch (AbandonedMutexException)
                {
                    try
                    {
                        mutex.ReleaseMutex();
                    }
                    catch
                    {
                    }
                    return true;
                }
            }
        }
        catch
        {
            return true;
        }
    }

    public int RunInstaller(string installerPath, string arguments, string workingDirectory)
    {
        var psi = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = arguments,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
        };

        using var process = Process.Start(psi);
        if (process == null)
            return UpdaterHandoff.ExitInstallerStartFailed;

        if (!process.WaitForExit((int)Math.Clamp(UpdaterHandoff.InstallerWait.TotalMilliseconds, 1, int.MaxValue)))
        {
            try
            {
                // On timeout the whole installer process tree is killed so no child process keeps
                // installing after the updater reports failure.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            return UpdaterHandoff.ExitInstallerTimeout;
        }

        return process.ExitCode;
    }

    public bool Relaunch(string exePath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
        };
        return Process.Start(psi) != null;
    }

    public void DeleteDirectoryBestEffort(string path)
    {
        ScheduleTempCleanup(path);
    }

    public string GetCanonicalExe(bool isBeta) => UpdaterHandoff.ResolveCanonicalExe(isBeta, GetLocalAppData());

    public string GetLocalAppData() =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string GetProgramFiles() =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public void Log(string line) => _log(line);

    internal static void ScheduleTempCleanup(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        try
        {
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(file);
                // The running updater may live in this temp folder and cannot delete its own
                // image, so it is skipped.
                if (string.Equals(name, "MidaBexUpdater.exe", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // These characters could break out of the quoted cmd argument or expand as variables, so
        // such paths are only emptied, not removed.
        if (path.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0)
            return;

        try
        {
            var cmd = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            var psi = new ProcessStartInfo
            {
                FileName = cmd,
                Arguments = $@"/c timeout /t 3 /nobreak >nul & rmdir /s /q ""{path}""",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            Process.Start(psi);
        }
        catch
        {
        }
    }
}
