/*
 * Holds the criteria fields, with Since and Until kept as strings and Attachments allowed to be
 * null.
 */
namespace Lookback.Api;

public sealed record CriteriaInput(
    string Text,
    string From,
    string Subject,
    string Folder,
    string Since,
    string Until,
    bool? Attachments,
    string? ArchiveId = null);
