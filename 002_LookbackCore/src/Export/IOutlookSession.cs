namespace Lookback.Core.Export;

/// <summary>
/// A sessão de Outlook que a exportação dirige, como abstração.
/// </summary>
public interface IOutlookSession : IDisposable
{
    /// <summary>
    /// Creates the PST at pstPath and gives it displayName.
    /// </summary>
    void CreateStore(string pstPath, string displayName);

    /// <summary>
    /// Guarda a mensagem na pasta indicada por <paramref name="folderPath"/>.
    /// </summary>
    void AddMessage(IReadOnlyList<string> folderPath, OutlookMail mail);

    /// <summary>
    /// Closes the store opened by CreateStore.
    /// </summary>
    void CloseStore();
}
