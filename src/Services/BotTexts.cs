/*
 * Turns the data records of bot replies into the Russian message texts the Hub's Telegram bot
 * sends. Each method returns one finished string: Status, Problems and Silent mark good and bad
 * states with different emoji, Problems caps its list at a given number of lines, and Unknown
 * repeats the Help text built from HubTelegramBot.Commands.
 */
using BackupManager.Hub.Web;

namespace BackupManager.Hub.Services;

/// <summary>Тексты ответов бота центра в Telegram.</summary>
public static class BotTexts
{
    /// <summary>Ответ чату, которого нет среди получателей.</summary>
    public static string NotConnected(string chatId) =>
        "Этот чат не подключён к центру отчётов.\n" +
        $"Чтобы бот отвечал здесь и присылал сообщения, попросите администратора добавить получателя с ID чата {chatId} " +
        "в «Настройки → Уведомления».";

    /// <summary>
    /// The scope part appears only for a recipient limited to some clients, and the disabled line
    /// only when Blocked is above zero; failures and silence switch between a warning sign and a
    /// check mark at zero.
    /// </summary>
    public static string Status(BotStatus status) =>
        "📊 Центр отчётов" + (status.ScopeTitle is null ? string.Empty : " — клиенты: " + status.ScopeTitle) + "\n" +
        $"Клиентов: {status.Clients}, компьютеров: {status.Machines}\n" +
        $"{(status.Failures > 0 ? "❌" : "✅")} Сбоев за сутки: {status.Failures}\n" +
        $"{(status.Silent > 0 ? "🔕" : "✅")} Молчат: {status.Silent}\n" +
        (status.Blocked > 0 ? $"⛔ Отключены: {status.Blocked}\n" : string.Empty) +
        "Лицензия: " + status.LicenseLine;

    /// <summary>Сбои и предупреждения за сутки, не больше <paramref name="limit"/> строк.</summary>
    public static string Problems(IReadOnlyList<BotProblem> problems, int limit)
    {
        if (problems.Count == 0)
        {
            return "✅ За сутки сбоев и предупреждений нет.";
        }

        var lines = problems.Take(limit).Select(p =>
            $"{(p.Failed ? "❌" : "⚠️")} {HubFormat.Moment(p.CreatedAtUtcText)} · {p.Client} / {p.Machine}" +
            (p.Job is null ? string.Empty : " · " + p.Job) +
            (string.IsNullOrWhiteSpace(p.Message) ? string.Empty : "\n    " + p.Message.Trim()));
        // The header counts every problem, not just the shown ones: with 30 problems and a limit
        // of 20, twenty lines are listed and the tail reads «…и ещё 10».
        return $"Сбои и предупреждения за сутки: {problems.Count}\n\n" + string.Join("\n", lines) +
               (problems.Count > limit ? $"\n\n…и ещё {problems.Count - limit}: все — на странице «Отчёты» центра." : string.Empty);
    }

    public static string Silent(IReadOnlyList<BotSilent> silent)
    {
        if (silent.Count == 0)
        {
            return "✅ Молчащих клиентов нет: все присылают отчёты вовремя.";
        }

        // Machine names follow in parentheses only when that client's list is not empty.
        return $"🔕 Молчат: {silent.Count}\n\n" + string.Join("\n", silent.Select(s =>
            $"• {s.Client} — последний отчёт {s.Ago}" +
            (s.Machines.Count == 0 ? string.Empty : " (" + string.Join(", ", s.Machines) + ")")));
    }

    public static string Help() =>
        "Бот центра отчётов отвечает на команды:\n" +
        string.Join("\n", HubTelegramBot.Commands.Select(c => $"/{c.Command} — {c.Description}"));

    public static string Unknown(string command) =>
        $"Команды «/{command}» бот не знает.\n\n" + Help();
}
