/*
 * Immutable records holding app details, a picked folder path, a test outcome, a started job's id,
 * and message storage statistics with per-folder counts.
 */
namespace Lookback.Api;

public sealed record AppInfoDto(string Version, string Platform, string DataDir,
                                bool HasShell, int Accounts, bool M365Configured);

public sealed record PickFolderResult(string? Path);

/// <summary>
/// FolderCount and Error are nullable, so either may be left unset.
/// </summary>
public sealed record TestResultDto(bool Ok, int? FolderCount, string? Error);
public sealed record JobStartedDto(string JobId);

public sealed record FolderCountDto(string Path, long Count);
/// <summary>
/// Oldest and Newest are nullable, so either date may be absent.
/// </summary>
public sealed record StatsDto(long Messages, long RawBytes, long StoredBytes,
                              DateTimeOffset? Oldest, DateTimeOffset? Newest,
                              IReadOnlyList<FolderCountDto> Folders);
