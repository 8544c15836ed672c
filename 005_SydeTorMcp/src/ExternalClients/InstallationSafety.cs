namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// The form of a settings document as it was read: its raw bytes together with its decoded text.
/// </summary>
/// <param name="Path">The path of the settings document.</param>
/// <param name="Exists">Whether the document was present.</param>
/// <param name="Bytes">The file's bytes.</param>
/// <param name="Content">
/// The decoded text, or <see langword="null"/> when the file could not be read.
/// </param>
/// <param name="HasUtf8Bom">Whether the file began with the UTF-8 byte-order mark.</param>
/// <param name="NewLine">The line ending of the file.</param>
/// <param name="Problem">
/// The reason the file could not be read, or <see langword="null"/> when it read cleanly.
/// </param>
public sealed record McpClientConfigSnapshot(
    string Path,
    bool Exists,
    byte[] Bytes,
    string? Content,
    bool HasUtf8Bom,
    string NewLine,
    string? Problem);

/// <summary>
/// The outcome of a settings-document write.
/// </summary>
/// <param name="Outcome">What the write concluded.</param>
/// <param name="ConfigPath">The document path the result is about.</param>
/// <param name="BackupPath">
/// The backup of the previous bytes, or <see langword="null"/> when there is none.
/// </param>
/// <param name="Problem">
/// The reason the write could not be completed, or <see langword="null"/> on success.
/// </param>
public sealed record McpClientConfigWriteResult(
    McpClientConfigWriteOutcome Outcome,
    string ConfigPath,
    string? BackupPath = null,
    string? Problem = null);
