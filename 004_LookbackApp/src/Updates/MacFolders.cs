using System.IO;
using Lookback.Updates;

namespace Lookback.App.Updates;

internal static class MacFolders
{
    /// <summary>
    /// As duas pastas precisam de estar aqui quando a aplicação arranca, antes de mais nada: o serviço
    /// começa sozinho e ninguém espera por ele.
    /// </summary>
    public static string Prepare()
    {
        Ensure(MacService.Folder, UnixFileMode.OtherExecute | UnixFileMode.OtherRead
            | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute
            | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // The working folder sits inside the shared folder, so the shared folder must be checked
        // and created first; its mode lets every user read and enter it, while the working folder
        // gets owner-only access.
        var work = Path.Combine(MacService.Folder, "servico");
        Ensure(work, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return work;
    }

    private static void Ensure(string folder, UnixFileMode mode)
    {
        var info = new DirectoryInfo(folder);
        // `Exists` segue as ligações: uma entrada posta por outro utilizador aponta para um sítio que
        // não é o nosso e deixava passar a aplicação inteira, com o serviço e as atualizações. Uma
        // pasta que não é do root é posta de parte da mesma maneira.
        if (info.Exists && (info.LinkTarget is not null || MacService.OwnerOf(folder) != 0))
        {
            UpdateLog.Write($"serviço: {folder} não era do root; posta de parte");
            info.MoveTo($"{folder}.rejeitada-{Guid.NewGuid():N}");
        }
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(folder);
            return;
        }
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder, mode);
        }
        // The mode is set again even when the folder already exists, so a folder created earlier
        // with other permissions is brought back to the required mode.
        File.SetUnixFileMode(folder, mode);
    }
}
