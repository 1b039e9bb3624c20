/*
 * OneDrive sign-in and token contract that reuses the Mail M365 types; unlike IM365Auth,
 * AcquireTokenAsync also takes forceRefresh.
 */
using Lookback.Core.Mail;

namespace Lookback.Core.Backup;

public interface IOneDriveAuth
{
    Task<M365SignInResult> SignInAsync(
        string clientId, Action<DeviceCodeInfo> onCode, CancellationToken ct);

    Task<M365Token> AcquireTokenAsync(
        string clientId, string username, string cacheBlob,
        bool forceRefresh, CancellationToken ct);
}
