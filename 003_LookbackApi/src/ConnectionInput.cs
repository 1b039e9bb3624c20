/*
 * Bundles server connection settings and credentials into one record, and only FlowId may be
 * omitted.
 */
namespace Lookback.Api;

public sealed record ConnectionInput(
    string Kind,
    string Host,
    int Port,
    string Security,
    string Username,
    string Password,
    string? FlowId = null);
