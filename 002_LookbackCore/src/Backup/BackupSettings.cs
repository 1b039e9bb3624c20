using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lookback.Core.Backup;

/// <summary>
/// As configurações de um destino, conforme o fornecedor. Guardadas em JSON na coluna
/// <c>backup_targets.settings</c>; os segredos nunca entram aqui.
/// </summary>
public sealed class BackupSettings
{
    /// <summary>Pasta de um destino <c>local</c>.</summary>
    public string? Path { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// 0 means the protocol's default port.
    /// </summary>
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? RemotePath { get; set; }
    /// <summary>Impressão digital confirmada do servidor (SFTP, FTPS).</summary>
    public string? Fingerprint { get; set; }
    /// <summary>Partilha SMB.</summary>
    public string? Share { get; set; }
    /// <summary>ID da aplicação com que se iniciou sessão na nuvem.</summary>
    public string? ClientId { get; set; }
    /// <summary>A conta da nuvem, como se mostra.</summary>
    public string? AccountLabel { get; set; }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Blank or "null" text gives empty settings, never null.
    /// </summary>
    public static BackupSettings FromJson(string json) =>
        string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<BackupSettings>(json, Json) ?? new();

    /// <summary>
    /// Null fields are left out of the JSON.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
