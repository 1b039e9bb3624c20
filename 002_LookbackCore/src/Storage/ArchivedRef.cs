namespace Lookback.Core.Storage;

/// <summary>Uma mensagem arquivada: o arquivo aberto onde está e o seu id.</summary>
public sealed record ArchivedRef(ArchiveStore Store, long Id);

/// <summary>Um arquivo aberto, com o id e o nome que tem na configuração.</summary>
public sealed record OpenArchive(string Id, string Name, ArchiveStore Store);
