/*
 * Turns stored machine rows into seat candidates, one per distinct public key, and buckets them by
 * the tag ClientIdentity.KeyTag derives from each key. Each candidate holds the key, its newest
 * machine name, every machine and client name seen under it, and its latest activity time. The
 * remaining records are view shapes for connected and disconnected machines and for local network
 * adapters.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using BackupManager.Core.Model;
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Services;

public sealed record MachineSeatCandidate(
    string PublicKey,
    string MachineName,
    IReadOnlyList<string> Names,
    IReadOnlyList<string> ClientNames,
    DateTimeOffset LastSeenUtc)
{
    public static IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> Group(
        IReadOnlyList<MachineRow> rows)
    {
        var grouped = new Dictionary<string, List<MachineSeatCandidate>>(StringComparer.Ordinal);
        foreach (var keyRows in rows.GroupBy(r => r.PublicKey, StringComparer.Ordinal))
        {
            // Each row counts with the later of its last-seen and issued-at times, and the
            // candidate takes the largest; a row with unreadable last-seen but issued-at 10:00
            // contributes 10:00.
            var last = keyRows.Max(r => Parse(r.LastSeenUtcText) > Parse(r.IssuedAtUtcText)
                ? Parse(r.LastSeenUtcText)
                : Parse(r.IssuedAtUtcText));

            // OrderByDescending is stable, so among rows with equal issue times the earliest in
            // input order supplies the name.
            var latest = keyRows.OrderByDescending(r => Parse(r.IssuedAtUtcText)).First();
            var candidate = new MachineSeatCandidate(
                keyRows.Key,
                latest.MachineName,
                keyRows.Select(r => r.MachineName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                keyRows.Select(r => r.ClientName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                last);

            // Different keys can map to one tag, so each tag collects a list.
            var tag = ClientIdentity.KeyTag(keyRows.Key);
            if (!grouped.TryGetValue(tag, out var list))
            {
                list = [];
                grouped[tag] = list;
            }

            list.Add(candidate);
        }

        return grouped.ToDictionary(p => p.Key, p => (IReadOnlyList<MachineSeatCandidate>)p.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Unreadable or null text becomes MinValue, so it sorts last and never wins a maximum over a
    /// readable time.
    /// </summary>
    private static DateTimeOffset Parse(string? text) => DateTimeOffset.TryParse(text,
        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v)
        ? v
        : DateTimeOffset.MinValue;
}

public sealed record ConnectedView(
    string PublicKey,
    string MachineName,
    IReadOnlyList<string> ClientNames,
    DateTimeOffset? ConnectedSinceUtc,
    DateTimeOffset? GrantExpiresUtc,
    DateTimeOffset LastSeenUtc,
    bool Alive,
    bool DisconnectedByButton);

public sealed record ConnectedOverview(
    IReadOnlyList<ConnectedView> Connected,
    IReadOnlyList<ConnectedView> Disconnected);

public sealed record LocalAdapter(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    bool IsUp,
    bool HasGateway,
    IReadOnlyList<string> Ipv4Addresses);
