/*
 * Adds a Name and an ArchivePath to the connection fields, and only FlowId has a default.
 */
namespace Lookback.Api;

public sealed record CreateAccountInput(
    string Kind,
    string Host,
    int Port,
    string Security,
    string Username,
    string Password,
    string Name,
    string ArchivePath,
    string? FlowId = null);
