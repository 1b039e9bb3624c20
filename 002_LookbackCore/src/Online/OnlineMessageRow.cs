using System;

namespace Lookback.Core.Online;

/// <summary>
/// Индексируемая строка письма в онлайн-кэше.
/// Тела писем здесь НЕ хранятся — только имя папки и UID (тонкий слой).
/// </summary>
public sealed record OnlineMessageRow(
    string Folder,
    uint Uid,
    uint UidValidity,
    DateTimeOffset InternalDate,
    string FromName,
    string FromAddress,
    string To,
    string Subject,
    string Preview,
    string Flags,
    long Size,
    bool HasAttachments,
    bool Archived);
