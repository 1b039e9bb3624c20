namespace Lookback.Core;

/// <summary>Parameters for <see cref="Storage.ArchiveStore.Search"/>.</summary>
public sealed record SearchCriteria
{
    /// <summary>
    /// Words to find in the full-text index (subject, sender, recipients, body, attachment names):
    /// every word must match, and the last one also as a prefix (e.g. <c>fatura mens</c>). Optional.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>Substring match against the sender address.</summary>
    public string? From { get; init; }

    /// <summary>Substring match against the subject.</summary>
    public string? Subject { get; init; }

    /// <summary>Substring match against the folder path.</summary>
    public string? Folder { get; init; }

    /// <summary>Only messages on or after this date/time.</summary>
    public DateTimeOffset? Since { get; init; }

    /// <summary>Only messages on or before this date/time.</summary>
    public DateTimeOffset? Until { get; init; }

    /// <summary>When set, restrict to messages with (or without) attachments.</summary>
    public bool? HasAttachments { get; init; }

    /// <summary>Visibility of soft-deleted messages. Default: <see cref="DeletedFilter.Exclude"/>.</summary>
    public DeletedFilter Deleted { get; init; } = DeletedFilter.Exclude;

    /// <summary>Pagination offset.</summary>
    public int Skip { get; init; }

    /// <summary>Page size. Default 200.</summary>
    public int Take { get; init; } = 200;
}
