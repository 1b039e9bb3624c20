namespace Lookback.Updates;

/// <summary>
/// A release entry exactly as it was signed (UTF-8 JSON text, carried verbatim and never
/// re-serialised, so the service can check it again) and its Base64 signature from
/// <see cref="ReleaseSignature"/>. The feed's announcement file is this record as JSON:
/// <c>{"entry":"…","signature":"…"}</c>.
/// </summary>
public sealed record SignedRelease(string Entry, string Signature);
