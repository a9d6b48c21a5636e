/*
 * Reads and writes the bot worker's state in the hub database through Dapper: chats keyed by
 * channel and chat id, one update cursor per channel, license warning keys, and a per-machine
 * summary built from reports. Each method opens its own connection from HubDatabase, runs a single
 * statement and disposes the connection. No state is shared between calls except the injected
 * TimeProvider, whose current time Text turns into stored text. Channels go in as codes from
 * ChannelNames.Code, and the row class turns them back with ChannelNames.Parse.
 */
using System.Globalization;
using BackupManager.Hub.Notifications;
using Dapper;

namespace BackupManager.Hub.Data;

/// <summary>
/// Persistence for the bot worker: chats agents message it from (so alerts and
/// replies can find them), the per-channel update cursors, and the dedup store
/// for license warnings.
/// </summary>
public sealed class HubBotRepository
{
    private readonly HubDatabase _database;
    private readonly TimeProvider _timeProvider;

    public HubBotRepository(HubDatabase database, TimeProvider timeProvider)
    {
        _database = database;
        _timeProvider = timeProvider;
    }

    // ---------------------------------------------------------------- chats

    /// <summary>
    /// Remembers a chat the bot has just seen, refreshing its name and last
    /// message.
    /// </summary>
    public async Task RememberChatAsync(BotChat chat, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Upserts on (channel, chat_id). Title and user name are always overwritten, even with
        // null, but COALESCE keeps the previous last_text when the new message has none. Incoming
        // text is cut to 200 characters by TelegramDelivery.Shorten before it is stored.
        await connection.ExecuteAsync(
            """
            INSERT INTO bot_chats (channel, chat_id, title, user_name, last_text, last_seen_utc)
            VALUES (@Channel, @ChatId, @Title, @UserName, @LastText, @Now)
            ON CONFLICT(channel, chat_id) DO UPDATE SET
                title = excluded.title,
                user_name = excluded.user_name,
                last_text = COALESCE(excluded.last_text, bot_chats.last_text),
                last_seen_utc = excluded.last_seen_utc;
            """,
            new
            {
                Channel = ChannelNames.Code(chat.Channel),
                ChatId = chat.Address,
                chat.Title,
                chat.UserName,
                LastText = chat.LastText is null ? null : TelegramDelivery.Shorten(chat.LastText, 200),
                Now = Text(_timeProvider.GetUtcNow()),
            });
    }

    /// <summary>Chats, most recently seen first.</summary>
    public async Task<IReadOnlyList<BotChatRow>> GetChatsAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Sorting is done on the last_seen_utc text that RememberChatAsync writes in one UTC
        // round-trip format. The result is capped at the 200 most recently seen chats.
        var chats = await connection.QueryAsync<BotChatRow>(
            """
            SELECT channel AS ChannelCode, chat_id AS ChatId, title AS Title, user_name AS UserName,
                   last_text AS LastText, last_seen_utc AS LastSeenUtcText
              FROM bot_chats
             ORDER BY last_seen_utc DESC
             LIMIT 200;
            """);
        return chats.ToList();
    }

    // -------------------------------------------------------------- cursors

    public async Task<string?> GetCursorAsync(HubChannel channel, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Returns null when the channel has no cursor row yet.
        return await connection.ExecuteScalarAsync<string?>(
            "SELECT cursor FROM bot_cursors WHERE channel = @Channel;",
            new { Channel = ChannelNames.Code(channel) });
    }

    public async Task SetCursorAsync(HubChannel channel, string cursor, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Keeps at most one cursor row per channel, replacing the value on conflict.
        await connection.ExecuteAsync(
            """
            INSERT INTO bot_cursors (channel, cursor) VALUES (@Channel, @Cursor)
            ON CONFLICT(channel) DO UPDATE SET cursor = excluded.cursor;
            """,
            new { Channel = ChannelNames.Code(channel), Cursor = cursor });
    }

    // -------------------------------------------------------------- warnings

    /// <summary>
    /// Whether a given license warning key has already been issued.
    /// </summary>
    public async Task<bool> WasWarnedAsync(string key, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // SQLite returns COUNT(*) as a 64-bit integer, so the scalar is read as long and any count
        // above zero means warned.
        var count = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM license_warnings WHERE warning_key = @Key;",
            new { Key = key });
        return count > 0;
    }

    public async Task RememberWarningAsync(string key, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // OR IGNORE turns a constraint conflict into a no-op instead of an error.
        await connection.ExecuteAsync(
            "INSERT OR IGNORE INTO license_warnings (warning_key, sent_at_utc) VALUES (@Key, @Now);",
            new { Key = key, Now = Text(_timeProvider.GetUtcNow()) });
    }

    /// <summary>
    /// Every machine that has ever reported, with when it last did.
    /// </summary>
    public async Task<IReadOnlyList<MachineSeenRow>> GetMachinesSeenAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Groups reports by client key and machine name. The displayed name is the registered
        // client name if a clients row matches, else the smallest reported client_name, else the
        // machine name. ORDER BY 1, 2 sorts on those first two output columns.
        var rows = await connection.QueryAsync<MachineSeenRow>(
            """
            SELECT COALESCE(c.client_name, MIN(r.client_name), r.machine_name) AS ClientName,
                   r.machine_name AS MachineName,
                   MAX(r.created_at_utc) AS LastReportUtcText
              FROM reports r
              LEFT JOIN clients c ON c.client_key = r.client_key
             GROUP BY r.client_key, r.machine_name
             ORDER BY 1, 2;
            """);
        return rows.ToList();
    }

    /// <summary>
    /// Converts to UTC and formats with "O" under the invariant culture. This gives round-trip ISO
    /// 8601 text ending in Z, the same for any local offset.
    /// </summary>
    private static string Text(DateTimeOffset value)
        => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
}

/// <summary>A chat row as read from the database, channel already resolved.</summary>
public sealed class BotChatRow
{
    /// <summary>
    /// Holds the raw stored channel code. The default applies only when no value is assigned.
    /// </summary>
    public string ChannelCode { get; init; } = "telegram";

    public string ChatId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string? UserName { get; init; }

    public string? LastText { get; init; }

    /// <summary>
    /// Left as the stored text, not parsed into a date.
    /// </summary>
    public string LastSeenUtcText { get; init; } = string.Empty;

    /// <summary>
    /// Parsed on every access, not cached.
    /// </summary>
    public HubChannel Channel => ChannelNames.Parse(ChannelCode);
}

/// <summary>One machine, and the last time it was seen at all.</summary>
public sealed class MachineSeenRow
{
    public string ClientName { get; init; } = string.Empty;

    public string MachineName { get; init; } = string.Empty;

    /// <summary>
    /// The latest created_at_utc among the machine's reports, as stored text.
    /// </summary>
    public string LastReportUtcText { get; init; } = string.Empty;
}
