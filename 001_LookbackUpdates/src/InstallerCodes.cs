using System.Globalization;

namespace Lookback.Updates;

/// <summary>
/// The exit codes of the system installer (macOS <c>/usr/sbin/installer</c>, Windows msiexec or a
/// setup program) and the update service's own codes, as text for the user.
/// </summary>
public static class InstallerCodes
{
    /// <summary>The service could not start the installer.</summary>
    public const int NotStarted = -1;

    /// <summary>The service lost track of the installer (restarted while it ran).</summary>
    public const int LostTrack = -2;

    /// <summary>The installer received did not match the signed SHA-256.</summary>
    public const int HashMismatch = -3;

    /// <summary>
    /// Why a version handed to the service did not arrive. Code 0 means the installer ended
    /// without error and the version stayed the same.
    /// </summary>
    public static string Reason(int code, string? platform)
    {
        var mac = platform?.StartsWith("macos", StringComparison.Ordinal) == true;
        return code switch
        {
            0 => "O instalador terminou sem erro, mas a versão instalada não mudou.",
            NotStarted => "O serviço de atualizações não conseguiu arrancar o instalador.",
            LostTrack => "O serviço de atualizações perdeu o rasto ao instalador.",
            HashMismatch => "O instalador recebido pelo serviço não corresponde ao assinado.",
            1 when mac => "O instalador do macOS falhou; veja o registo do instalador.",
            1602 when !mac => "A instalação foi cancelada.",
            1603 when !mac => "O instalador do Windows encontrou um erro fatal.",
            1618 when !mac => "Já estava outra instalação a correr no Windows.",
            1638 when !mac => "Já está instalada outra versão do Lookback.",
            1641 or 3010 when !mac => "A versão nova só fica instalada depois de reiniciar o computador.",
            _ => string.Create(CultureInfo.InvariantCulture, $"O instalador terminou com o código {code}."),
        };
    }
}
