namespace Ralberel.Update;

/// <summary>An empty SourceUrl turns updates off.</summary>
public sealed record UpdateSettings(string SourceUrl, string PublicKeyPem, bool LocalUnsignedTest, TimeSpan? Timeout);

public sealed record UpdateStatus(UpdatePhase Phase, int Progress = 0, string? Version = null, string? Error = null);

public sealed record ReleaseUpdateConfiguration(UpdateSettings Settings, string? ManualDownloadUrl);
