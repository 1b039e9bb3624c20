using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Lookback.Core.Backup;

/// <summary>Erro de um fornecedor de cloud que já vem acompanhado de uma
/// mensagem para mostrar ao utilizador. Deriva de <c>IOException</c>, pelo que
/// os call sites que já apanham erros de E/S o tratam; o
/// <see cref="Status"/> guarda o código HTTP, quando há.</summary>
public sealed class CloudBackupException : IOException
{
    /// <summary>
    /// Status is null for errors without an HTTP response.
    /// </summary>
    public HttpStatusCode? Status { get; }

    public CloudBackupException(string message, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
    }
}

/// <summary>Envelope HTTP comum dos fornecedores cloud: espera entre
/// tentativas (o <c>Retry-After</c> do fornecedor ou backoff exponencial) e
/// mensagens de erro com significado.</summary>
internal sealed class CloudHttp
{
    private readonly HttpClient _http;
    private readonly AccessTokenSource _token;
    private readonly string _service;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    // Limite de tentativas: 5 tentativas com o backoff 1/2/4/8 s (ou o
    // Retry-After do fornecedor).
    public const int MaxAttempts = 5;

    public CloudHttp(
        HttpClient http,
        AccessTokenSource token,
        string service,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _token = token;
        _service = service;
        // The delay can be injected so retries can be tested without waiting. By default it is
        // Task.Delay.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Envia um pedido com o token de acesso, repetindo o que é passageiro: 429, 5xx, limite de
    /// pedidos do Google (403), falha de rede ou tempo esgotado. Um 401 renova o token uma vez.
    /// Devolve a resposta de sucesso (2xx ou um dos <paramref name="alsoOk"/>); o resto é
    /// <see cref="CloudBackupException"/>.
    /// </summary>
    /// <param name="make">Builds a fresh request for every attempt, since a request can be sent only once.</param>
    /// <param name="authorize">False for URLs that refuse a bearer header (OneDrive's upload URL).</param>
    public async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> make,
        CancellationToken ct,
        bool authorize = true,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead,
        params HttpStatusCode[] alsoOk)
    {
        var refreshed = false;
        var force = false;
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage r;
            using (var request = make())
            {
                if (authorize)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(force, ct));
                force = false;
                try
                {
                    r = await _http.SendAsync(request, completion, ct);
                }
                catch (Exception ex) when (ex is HttpRequestException
                                           || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // A network failure or a timeout that ct did not cause is retried like a 5xx.
                    if (attempt >= MaxAttempts)
                        throw new CloudBackupException("Não foi possível contactar " + _service + ". Verifique a ligação à internet.",
                                                       null, ex);
                    await _delay(Backoff(attempt, null), ct);
                    continue;
                }
            }

            if (r.IsSuccessStatusCode || alsoOk.Contains(r.StatusCode))
                return r;

            using (r)
            {
                // A rejected token is refreshed once, without waiting and without using up an
                // attempt.
                if (r.StatusCode == HttpStatusCode.Unauthorized && authorize && !refreshed)
                {
                    refreshed = force = true;
                    attempt--;
                    continue;
                }
                var body = await SafeBody(r);
                var transient = r.StatusCode == HttpStatusCode.TooManyRequests
                                || (int)r.StatusCode >= 500
                                || (r.StatusCode == HttpStatusCode.Forbidden && IsRateLimit(body));
                if (!transient || attempt >= MaxAttempts)
                    throw new CloudBackupException(Describe(r.StatusCode, body, transient), r.StatusCode);
                await _delay(Backoff(attempt, RetryAfter(r)), ct);
            }
        }
    }

    /// <summary>
    /// Espera entre tentativas: o <c>Retry-After</c> do fornecedor limitado a
    /// 2 minutos; sem ele, backoff exponencial 1 s/2 s/4 s/8 s, limitado a 30 s.
    /// </summary>
    private static TimeSpan Backoff(int attempt, TimeSpan? retryAfter)
    {
        if (retryAfter is { } wait)
        {
            // A provider-supplied wait is capped at 2 minutes.
            return wait > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : wait;
        }
        // Attempt numbering starts at 1: 1, 2, 3, 4 gives 1, 2, 4, 8 s. The 30 s cap only applies
        // from attempt 6 onward.
        return TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt - 1)));
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage r)
    {
        var h = r.Headers.RetryAfter;
        if (h == null) return null;
        if (h.Delta is { } delta) return delta;
        if (h.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            // A Retry-After date already in the past becomes a zero wait instead of a negative
            // one.
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
        return null;
    }

    private static async Task<string> SafeBody(HttpResponseMessage r)
    {
        try
        {
            // The body is only used for error text. A read failure gives an empty body so the
            // original HTTP error is still reported.
            return await r.Content.ReadAsStringAsync();
        }
        catch (Exception)
        {
            return "";
        }
    }

    // Códigos da API Google que significam só "espere um bocadinho" (o limite de
    // utilizador e o do projeto); podem vir com HTTP 403 em vez de 429.
    private static bool IsRateLimit(string body)
        => body.Contains("rateLimitExceeded", StringComparison.OrdinalIgnoreCase)
        || body.Contains("userRateLimitExceeded", StringComparison.OrdinalIgnoreCase)
        || (body.Contains("quotaExceeded", StringComparison.OrdinalIgnoreCase)
            && !body.Contains("storageQuotaExceeded", StringComparison.OrdinalIgnoreCase));

    private string Describe(HttpStatusCode status, string body, bool transient)
    {
        // Lack of space is checked before transient errors, so a full store is reported as such
        // even when the status would be retried.
        if (body.Contains("storageQuotaExceeded", StringComparison.OrdinalIgnoreCase)
            || status == HttpStatusCode.InsufficientStorage
            || body.Contains("quotaLimitReached", StringComparison.OrdinalIgnoreCase))
        {
            return "Não há espaço livre em " + _service + ".";
        }
        if (transient)
        {
            return _service + " está sobrecarregado ou indisponível. Tente novamente mais tarde.";
        }
        return status switch
        {
            HttpStatusCode.Forbidden => "Sem permissões para esta operação em " + _service + ".",
            HttpStatusCode.NotFound => "Não foi encontrado o ficheiro ou a pasta em " + _service + ".",
            HttpStatusCode.BadRequest => _service + " recusou o pedido (pedido inválido).",
            _ => _service + " devolveu um erro (" + (int)status + ").",
        };
    }
}
