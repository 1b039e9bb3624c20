/*
 * Key-value store for secret strings; Get may return null.
 */
namespace Lookback.Core.Config;

public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}
