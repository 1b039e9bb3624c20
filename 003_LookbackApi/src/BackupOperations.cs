/*
 * Declares immutable records for backup listings, per-account backup results, a backup plan and a
 * vault's secret descriptions, all compared by value.
 */
namespace Lookback.Api;

public sealed record BackupEntryDto(
    string FileName,
    string Account,
    DateTimeOffset CreatedAt,
    bool Encrypted,
    long Size,
    string Archive);

/// <summary>
/// Error is the only nullable member here.
/// </summary>
public sealed record BackupAccountResultDto(
    string Account,
    string Archive,
    string FileName,
    long Bytes,
    bool Ok,
    string? Error,
    int Pruned,
    bool Encrypted,
    bool Skipped);

public sealed record BackupPlanFileDto(
    string Account,
    string Archive,
    long Bytes,
    string State);

public sealed record BackupPlanDto(
    IReadOnlyList<BackupPlanFileDto> Files);

/// <summary>
/// Describes a secret by label and kind only, carrying no secret value.
/// </summary>
public sealed record SecretInfoDto(
    string Label,
    string Kind);

public sealed record SecurityDto(
    string Vault,
    IReadOnlyList<SecretInfoDto> Secrets);
