namespace Lookback.Core.Export;

/// <summary>
/// Sondagem de ambiente, separada de <see cref="IOutlookSession"/> de propósito:
/// sondar tem que ser barato e inofensivo.
/// </summary>
public interface IOutlookProbe
{
    /// <summary>Há um ProgID <c>Outlook.Application</c> no registro do Windows?</summary>
    bool IsProgIdRegistered();

    /// <summary>Caminho de OUTLOOK.EXE registrado, ou null em qualquer falha.</summary>
    string? ServerPath();

    /// <summary>
    /// Reports whether a file exists at the path.
    /// </summary>
    bool FileExists(string path);

    /// <summary>
    /// Version of the file at the path, or null.
    /// </summary>
    string? FileVersion(string path);

    /// <summary>
    /// Reports whether the new Outlook is installed.
    /// </summary>
    bool NewOutlookInstalled();
}
