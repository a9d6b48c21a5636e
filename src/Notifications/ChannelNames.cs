using System.Text.RegularExpressions;
using MimeKit;

namespace BackupManager.Hub.Notifications;

/// <summary>Каналы уведомлений и правила адресов получателей.</summary>
public static class ChannelNames
{
    /// <summary>Код канала: telegram, max или email.</summary>
    public static string Code(HubChannel channel) => channel switch
    {
        HubChannel.Telegram => "telegram",
        HubChannel.Max => "max",
        HubChannel.Email => "email",
        _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Неизвестный канал уведомлений."),
    };

    /// <summary>Разбирает код канала. Регистр не важен, пустое и null — Telegram.</summary>
    public static HubChannel Parse(string? code) => (code?.Trim().ToLowerInvariant()) switch
    {
        "telegram" or "" or null => HubChannel.Telegram,
        "max" => HubChannel.Max,
        "email" => HubChannel.Email,
        _ => throw new ArgumentException(
            $"Канал уведомлений «{code}» неизвестен: ожидается telegram, max или email.", nameof(code)),
    };

    /// <summary>Название канала в разговоре с человеком.</summary>
    public static string Title(HubChannel channel) => channel switch
    {
        HubChannel.Telegram => "Telegram",
        HubChannel.Max => "Max",
        HubChannel.Email => "Почта",
        _ => channel.ToString(),
    };

    /// <summary>Подпись к полю адреса для этого канала: разные каналы называют свои
    /// идентификаторы разными словами, и общий «адрес» здесь сбивает с толку.</summary>
    public static string AddressTitle(HubChannel channel) => channel switch
    {
        HubChannel.Telegram => "ID чата",
        HubChannel.Max => "Идентификатор пользователя",
        HubChannel.Email => "Адрес почты",
        _ => "Адрес",
    };

    /// <summary>Почему адрес получателя не подходит каналу, или null, если подходит.</summary>
    public static string? AddressProblem(HubChannel channel, string? address)
    {
        // Blank, whitespace-only and null addresses all get the same message, which names the
        // channel's own field label in lower case.
        if (string.IsNullOrWhiteSpace(address))
            return "Не указан адрес получателя (" + AddressTitle(channel).ToLowerInvariant() + ").";

        // Surrounding spaces are tolerated. Every check below, and the echoed value in the
        // messages, use the trimmed form.
        string value = address.Trim();
        // The guarded arms must come before the unguarded "Telegram or Max or Email => null" arm,
        // or every address would pass. An enum value outside the three channels returns a message
        // here, where Code throws instead.
        return channel switch
        {
            // Telegram: ID чата бывает отрицательным (группы и каналы), ник канала —
            // с @.
            HubChannel.Telegram when !Regex.IsMatch(value, @"^(-?\d{1,20}|@[A-Za-z0-9_]{5,32})$")
                => $"«{value}» не похоже на идентификатор чата Telegram: нужно число, " +
                   "например 123456789 (у групп — с минусом), или имя канала через «@». " +
                   "Число показывает список «Кто писал боту».",
            // Max: число — пользователь, «chat:<id>» — групповой чат.
            HubChannel.Max when !Regex.IsMatch(value, @"^(\d{1,20}|chat:-?\d{1,20})$")
                => $"«{value}» не похоже на получателя в Max: нужно число пользователя " +
                   "(например 58392011) или «chat:число» для группового чата. Число " +
                   "показывает список «Кто писал боту».",
            HubChannel.Email when
                value.Length > 254
                || !MailboxAddress.TryParse(value, out var mb)
                || !mb.Address.Contains('@', StringComparison.Ordinal)
                // Адрес, который TryParse разобрал не в том виде, в каком его ввели,
                // не принимается.
                || !string.Equals(mb.Address, value, StringComparison.OrdinalIgnoreCase)
                => $"«{value}» не похоже на адрес почты: нужен вид name@example.ru.",
            HubChannel.Telegram or HubChannel.Max or HubChannel.Email => null,
            _ => $"Канал {channel} не поддерживается.",
        };
    }
}
