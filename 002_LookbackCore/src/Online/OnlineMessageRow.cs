using System;

namespace Lookback.Core.Online;

/// <summary>
/// Linha indexada de uma mensagem na cache online.
/// Os corpos das mensagens NÃO ficam aqui — só o nome da pasta e o UID (camada fina).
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
