namespace MidaBex.Services;

public enum DiagnosticSeverity
{
    Info,
    Warn,
    Error,
}

/// <summary>The compiled release channel; this build knows only production.</summary>
public enum ReleaseChannel
{
    Production,
}
