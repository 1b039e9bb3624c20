/*
 * Immutable records hold account, archive and rule settings; archives and rules refer to an
 * account by its Id through AccountId.
 */
using System.Text.Json;

namespace Lookback.Core.Config;

/// <summary>
/// Status, StatusText and LastSyncAt may be omitted and default to null.
/// </summary>
public sealed record AccountConfig(
  string Id,
  string Name,
  string Kind,
  string Host,
  int Port,
  string Security,
  string Username,
  string ArchivePath,
  string OnlineCachePath,
  string SecretRef,
  string? Status = null,
  string? StatusText = null,
  long? LastSyncAt = null
);

public sealed record ArchiveConfig(
  string Id,
  string AccountId,
  string Name,
  string Path,
  bool Current,
  long CreatedAt
);

/// <summary>
/// Only the first eight values are required; the rest take the defaults shown.
/// </summary>
public sealed record RuleConfig(
  string Id,
  string AccountId,
  string Name,
  string Folders,
  int OlderThanDays,
  int BlockSize,
  bool DeleteAfterVerify,
  bool Enabled,
  string Schedule = "manual",
  int RunHour = 2,
  int RunDay = 1,
  bool SkipFlagged = false,
  long CreatedAt = 0,
  long? LastRunAt = null,
  string? LastStatus = null,
  string? LastSummary = null,
  bool IncludeSubfolders = true,
  string ArchiveMode = "current",
  bool ConfirmBeforeDelete = true
);
