using System.IO.Compression;
using MidaBex.Services;

namespace MidaBex.Tests;

public sealed class DiagnosticFileLoggerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mbx-log-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void EachChannel_WritesItsOwnFile_AndIssuesCopiesOnlyWarnAndError()
    {
        var log = new DiagnosticFileLogger(_dir);
        var channels = new (Action<DiagnosticSeverity, string> Write, string File, string Tag)[]
        {
            (log.LogRuntime, "runtime.log", "RUNTIME"), (log.LogChat, "chat.log", "CHAT"),
            (log.LogChatPayload, "chatPayload.log", "PAYLOAD"), (log.LogTwitchIrcRaw, "twitchIrcRaw.log", "TWITCH"),
            (log.LogOverlay, "overlay.log", "OVERLAY"), (log.LogAsset, "asset.log", "ASSET"),
            (log.LogRaidFollow, "rf.log", "RF"), (log.LogScreenEvent, "screenevent.log", "SCREEN"),
            (log.LogUpdate, "update.log", "UPDATE"), (log.LogHttp, "http.log", "HTTP"),
        };

        foreach (var (write, file, tag) in channels)
            write(DiagnosticSeverity.Info, "line of " + file + "\r\nsecond part");
        log.LogChat(DiagnosticSeverity.Warn, "CHAT_WARN slow");
        log.LogHttp(DiagnosticSeverity.Error, "HTTP_ERROR down");

        foreach (var (_, file, tag) in channels)
        {
            var text = File.ReadAllText(Path.Combine(_dir, file));
            Assert.StartsWith("# ZensaZa Controls ", text);
            Assert.Contains($"[INFO ] [{tag,-8}] line of {file} second part", text);
        }
        var issues = File.ReadAllLines(Path.Combine(_dir, "issues.log")).Skip(1).ToArray();
        Assert.Equal(2, issues.Length);
        Assert.EndsWith("[WARN ] [CHAT    ] CHAT_WARN slow", issues[0]);
        Assert.EndsWith("[ERROR] [HTTP    ] HTTP_ERROR down", issues[1]);
    }

    [Fact]
    public void PastItsSize_TheFileIsArchivedIntoLogsArchive_AndStartsAgain()
    {
        var log = new DiagnosticFileLogger(_dir, maxBytesBeforeRotate: 300);
        var path = Path.Combine(_dir, "runtime.log");
        for (var i = 0; new FileInfo(path) is var f && (!f.Exists || f.Length < 300); i++)
            log.LogRuntime(DiagnosticSeverity.Info, "OLD_LINE " + i);
        var before = File.ReadAllText(path);

        log.LogRuntime(DiagnosticSeverity.Info, "NEW_LINE");

        var zip = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "logs", "archive"), "runtime_*.zip"));
        using (var archive = ZipFile.OpenRead(zip))
        using (var reader = new StreamReader(Assert.Single(archive.Entries).Open()))
            Assert.Equal(before, reader.ReadToEnd());
        var after = File.ReadAllLines(path);
        Assert.Equal(2, after.Length);
        Assert.StartsWith("# ZensaZa Controls ", after[0]);
        Assert.EndsWith("NEW_LINE", after[1]);
    }
}
