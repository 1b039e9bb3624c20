using Lookback.Api;
using Photino.NET;

namespace Lookback.App;

/// <summary>Ligação da shell à janela Photino (seleção de pastas, pedidos a partir da API).</summary>
internal sealed class PhotinoShell : IShellServices
{
    /// <summary>Janela principal da aplicação (definida depois de criada).</summary>
    public PhotinoWindow? Window { get; set; }

    /// <inheritdoc />
    public Task<string?> PickFolderAsync(string? title, CancellationToken ct)
    {
        var window = Window;
        // With no window (headless, or before it is set), the answer is null, as if the user
        // cancelled.
        if (window is null)
        {
            return Task.FromResult<string?>(null);
        }

        string[]? chosen = null;
        // The dialog runs on the window thread through Invoke, and the captured result is read
        // after it returns. A cancelled or empty choice gives null.
        window.Invoke(() => chosen = window.ShowOpenFolder(title ?? "Escolher pasta", null, false));
        return Task.FromResult(chosen is { Length: > 0 } ? chosen[0] : null);
    }

    /// <summary>Fecha o cliente (usado depois de um pedido de encerramento).</summary>
    public void Close()
    {
        var window = Window;
        window?.Invoke(window.Close);
    }
}
