/*
 * Checks that SystemSecretStore keeps one value per key under a folder, that a later instance on
 * the same folder reads what an earlier one wrote, and that a different folder sees none of it.
 */
using Lookback.Core.Config;
using Xunit;

namespace Lookback.Tests.Core;

public sealed class SecretStoreTests : IDisposable
{
    private readonly TempDir _tmp = new();

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void Secrets_are_kept_per_key_and_survive_a_new_instance()
    {
        // 6000 bytes encode to 8000 base64 characters, so a long value goes through the same calls
        // as a short password.
        var blob = Convert.ToBase64String(new byte[6000]); // como uma cache MSAL
        var first = new SystemSecretStore(_tmp["secrets"]);
        Assert.Null(first.Get("account:a1"));
        first.Set("account:a1", "palavra-passe ç");
        first.Set("account:a1:m365", blob);
        first.Set("account:a1", "nova");

        var second = new SystemSecretStore(_tmp["secrets"]);
        Assert.Equal(("nova", blob), (second.Get("account:a1"), second.Get("account:a1:m365")));
        Assert.Null(new SystemSecretStore(_tmp["outra"]).Get("account:a1"));

        second.Delete("account:a1");
        // Deleting a key that was never set must not throw.
        second.Delete("backup:x:password"); // ausente: nada a fazer
        // The first instance sees the deletion made through the second, so values are read from
        // the folder rather than held per instance.
        Assert.Null(first.Get("account:a1"));
        Assert.Equal(blob, first.Get("account:a1:m365"));
    }
}
