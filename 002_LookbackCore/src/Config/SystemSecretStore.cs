using System.Text;
using Microsoft.Identity.Client.Extensions.Msal;
using MsalStorage = Microsoft.Identity.Client.Extensions.Msal.Storage;

namespace Lookback.Core.Config;

/// <summary>
/// Segredos no cofre do sistema: DPAPI no Windows (um ficheiro cifrado por chave na pasta dada),
/// Keychain no macOS e o chaveiro (libsecret) no Linux. Sem chaveiro a responder — uma máquina sem
/// sessão gráfica nem D-Bus — o Linux guarda cada segredo num ficheiro simples da pasta, só legível
/// pelo utilizador. Cada chave tem a sua entrada, com o nome tirado do SHA-256 da chave.
/// </summary>
public sealed class SystemSecretStore : ISecretStore
{
    private const string Service = "Lookback";

    private readonly string _dir;
    // Decidido na primeira utilização: o chaveiro do Linux responde ou não.
    private readonly Lazy<bool> _linuxKeyring;

    public SystemSecretStore(string dir)
    {
        _dir = Path.GetFullPath(dir);
        _linuxKeyring = new Lazy<bool>(KeyringAnswers);
    }

    public string? Get(string key)
    {
        var data = Open(key).ReadData();
        // Uma entrada que não existe lê-se vazia.
        return data is { Length: > 0 } ? Encoding.UTF8.GetString(data) : null;
    }

    public void Set(string key, string value) => Open(key).WriteData(Encoding.UTF8.GetBytes(value));

    public void Delete(string key) => Open(key).Clear(ignoreExceptions: false);

    private MsalStorage Open(string key)
    {
        Directory.CreateDirectory(_dir);
        return MsalStorage.Create(Properties(Hashing.Sha256Hex(Encoding.UTF8.GetBytes(key)), _linuxKeyring.Value));
    }

    /// <summary>
    /// O chaveiro e o Keychain são do utilizador, não da pasta: a pasta entra nos atributos para que
    /// duas pastas de dados não partilhem segredos.
    /// </summary>
    private StorageCreationProperties Properties(string name, bool keyring)
    {
        var builder = new StorageCreationPropertiesBuilder(name + ".secret", _dir)
            .WithMacKeyChain(Service, _dir + ":" + name);
        builder = keyring
            ? builder.WithLinuxKeyring(Service.ToLowerInvariant() + ".secrets", "default", "Lookback: " + name,
                new KeyValuePair<string, string>("folder", _dir), new KeyValuePair<string, string>("key", name))
            : builder.WithLinuxUnprotectedFile();
        return builder.Build();
    }

    private bool KeyringAnswers()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            Directory.CreateDirectory(_dir);
            MsalStorage.Create(Properties("verify", keyring: true)).VerifyPersistence();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
