using Lookback.Updates;

namespace Lookback.App.Updates;

/// <summary>Instalação preparada: a versão, o caminho do instalador, a sessão e o PID do cliente.</summary>
internal sealed record PreparedInstallation(ReleaseEntry Entry, string Installer, int Session, int ClientPid);
