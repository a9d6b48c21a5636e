/*
 * Collapses machine rows into one card per distinct (MachineKey, PublicKey) pair, and sorts the
 * cards by machine name.
 */
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Pages.Settings;

public sealed record MachineCard(
    MachineRow Row,
    IReadOnlyList<string> Clients,
    string LastSeenUtcText,
    bool ReissueAllowed)
{
    public static IReadOnlyList<MachineCard> Group(IEnumerable<MachineRow> rows)
        => rows.GroupBy(row => (row.MachineKey, row.PublicKey))
            .Select(machine =>
            {
                // Rows are ordered by ordinal comparison of the text; ties keep their group order.
                var latest = machine.OrderByDescending(row => row.LastSeenUtcText, StringComparer.Ordinal).First();
                return new MachineCard(
                    latest,
                    machine.Select(row => string.IsNullOrWhiteSpace(row.ClientName) ? "без клиента" : row.ClientName)
                        .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                        .ToList(),
                    latest.LastSeenUtcText,
                    machine.Any(row => row.ReissueAllowed));
            })
            .OrderBy(card => card.Row.MachineName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
