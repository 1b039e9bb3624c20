/*
 * Immutable request records hold the inputs for restore, export and archive create or update
 * calls; their trailing optional members default to null or false, so callers can leave them out.
 */
namespace Lookback.Api;

/// <summary>Identifies an archived item for exact restore/export.</summary>
public sealed record SourceItemInput(string ArchiveId, long Id);

/// <summary>Identifies an archived folder subtree for manual folder restore/export.</summary>
public sealed record SourceFolderInput(string ArchiveId, string Path);

/// <summary>
/// Items and Folder sit alongside Ids and Criteria as further optional selectors; CreateFolder is a
/// nullable bool, so null stays distinct from an explicit false.
/// </summary>
public sealed record RestoreRequest(
    long[] Ids,
    CriteriaInput Criteria,
    string TargetFolder,
    string Prefix,
    SourceItemInput[]? Items = null,
    SourceFolderInput? Folder = null,
    string? ArchiveId = null,
    string? DestAccountId = null,
    bool? CreateFolder = null,
    bool RemoveFromArchive = false);

public sealed record ExportRequest(
    long[] Ids,
    CriteriaInput Criteria,
    string Format,
    string OutPath,
    SourceItemInput[]? Items = null,
    SourceFolderInput? Folder = null,
    string? ArchiveId = null,
    bool? KeepStructure = null,
    bool Zip = false,
    string? Method = null);

public sealed record CreateArchiveInput(string Name, string Path, bool MakeCurrent = false);
/// <summary>
/// Current is nullable, so leaving it null differs from passing false.
/// </summary>
public sealed record UpdateArchiveInput(string Name, bool? Current);
