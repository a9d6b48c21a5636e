using System.Collections.Concurrent;
using System.Net;
using BackupManager.Hub.Configuration;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Security;

/// <summary>
/// Отсекает соединения со стороны до того, как на них тратится поток исполнения и входной поток сервера.
/// </summary>
public sealed class ConnectionGuard
{
    private sealed class Visitor
    {
        public int Active;
        public DateTimeOffset? BannedUntilUtc { get; set; }
        public ConcurrentQueue<DateTimeOffset> Recent { get; } = new();
        public ConcurrentQueue<DateTimeOffset> Failures { get; } = new();
        public int BanCount { get; set; }
        public string? LastReason { get; set; }
    }

    public const string ReachedKey = "dralarex.reached";

    private static readonly TimeSpan BanMemory = TimeSpan.FromDays(1);
    private readonly ConcurrentDictionary<string, Visitor> _visitors = new(StringComparer.Ordinal);
    private readonly HubSettingsRepository _settings;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ConnectionGuard> _logger;
    private long _refused;
    private long _bans;
    private long _refusedSinceAlarm;
    private DateTimeOffset? _lastAlarmUtc;

    public ConnectionGuard(HubSettingsRepository settings, TimeProvider timeProvider,
        ILogger<ConnectionGuard> logger)
    {
        _settings = settings;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public long RefusedCount => Interlocked.Read(ref _refused);

    public long BanCount => Interlocked.Read(ref _bans);

    /// <summary>Пускает соединение внутрь конвейера. <c>false</c> — соединение закрывают без ответа.</summary>
    public async Task<bool> TryEnterAsync(IPAddress? address, CancellationToken cancellationToken)
    {
        var guard = (await _settings.GetAsync(cancellationToken)).Network.Guard;
        if (!guard.Enabled || address is null)
            return true;

        // IPv4-mapped IPv6 addresses become plain IPv4, so one client has a single key and the
        // IPv4 rules in IsPrivate and Matches apply.
        address = Normalize(address);
        // Release expects the same textual form of the normalized address.
        var key = address.ToString();
        var now = _timeProvider.GetUtcNow();
        if (IsTrusted(address, guard))
            return true;

        var visitor = _visitors.GetOrAdd(key, _ => new Visitor());
        // The queues are concurrent, but enqueue, trim and count must happen together per address,
        // so each visitor is locked.
        lock (visitor)
        {
            // Forget drops only an empty visitor, under this lock; one dropped while this call
            // waited on the lock is listed again, so the attempt and any ban are kept.
            _visitors.TryAdd(key, visitor);
            if (visitor.BannedUntilUtc is { } until && until > now)
            {
                Interlocked.Increment(ref _refused);
                Interlocked.Increment(ref _refusedSinceAlarm);
                return false;
            }

            // The attempt is recorded before the check, so the connection one past
            // MaxNewConnectionsPerMinute in a minute is banned. Refused attempts during a ban
            // return earlier and are not recorded.
            visitor.Recent.Enqueue(now);
            while (visitor.Recent.TryPeek(out var oldest) && now - oldest > TimeSpan.FromMinutes(1))
                visitor.Recent.TryDequeue(out _);

            if (visitor.Recent.Count > guard.MaxNewConnectionsPerMinute)
            {
                Ban(key, visitor, guard, now, $"более {guard.MaxNewConnectionsPerMinute} подключений в минуту");
                return false;
            }

            // Active grows only on a successful entry, so refused connections never take a slot.
            if (visitor.Active >= guard.MaxConnectionsPerAddress)
            {
                Ban(key, visitor, guard, now, $"более {guard.MaxConnectionsPerAddress} одновременных соединений");
                return false;
            }

            visitor.Active++;
            return true;
        }
    }

    /// <summary>Закрывает учёт соединения и, если оно оборвалось до входа, копит это как подозрительное.</summary>
    public async Task LeaveAsync(IPAddress? address, bool reachedHub, CancellationToken cancellationToken)
    {
        if (address is null)
            return;

        address = Normalize(address);
        if (!_visitors.TryGetValue(address.ToString(), out var visitor))
            return;

        var guard = (await _settings.GetAsync(cancellationToken)).Network.Guard;
        var key = address.ToString();
        var now = _timeProvider.GetUtcNow();
        lock (visitor)
        {
            // The count is released before the enabled and trusted checks, so it still drops if
            // settings changed between enter and leave. Each true from TryEnterAsync should be
            // paired with one LeaveAsync; the floor at zero absorbs extra calls.
            if (visitor.Active > 0)
                visitor.Active--;

            if (!guard.Enabled || IsTrusted(address, guard))
                return;

            // Соединение, которое дошло до нашего кода, — наше, и оно не подозрительное.
            if (reachedHub)
            {
                // A connection that reached the hub clears the failures and the escalation count,
                // but leaves any current ban in place.
                visitor.Failures.Clear();
                visitor.BanCount = 0;
                return;
            }

            visitor.Failures.Enqueue(now);
            while (visitor.Failures.TryPeek(out var oldest) && now - oldest > guard.FailureWindow)
                visitor.Failures.TryDequeue(out _);

            if (visitor.Failures.Count >= guard.FailuresBeforeBan)
                Ban(key, visitor, guard, now, $"{visitor.Failures.Count} соединений подряд оборвались, не дойдя до входа");
        }
    }

    private void Ban(string key, Visitor visitor, HubGuardSettings guard, DateTimeOffset now, string reason)
    {
        // Поднимающийся срок запрета: разовая ошибка не должна мешать клиенту насовсем.
        if (visitor.BannedUntilUtc is { } previous && now - previous > BanMemory)
            visitor.BanCount = 0;
        visitor.BanCount++;
        visitor.LastReason = reason;
        // The ban doubles with each repeat and is capped by MaxBanTime, with the exponent held at
        // 10. With a one-minute BanTime, the third ban lasts 4 minutes.
        var backoff = TimeSpan.FromTicks(Math.Min(
            guard.BanTime.Ticks * (long)Math.Pow(2, Math.Min(visitor.BanCount - 1, 10)), guard.MaxBanTime.Ticks));
        visitor.BannedUntilUtc = now + backoff;
        // Clearing the failures means the next failure ban needs a full new run of
        // FailuresBeforeBan.
        visitor.Failures.Clear();
        Interlocked.Increment(ref _refused);
        Interlocked.Increment(ref _refusedSinceAlarm);
        Interlocked.Increment(ref _bans);
        _logger.LogWarning("Адрес {Address} закрыт до {Until} ({Reason}); запрет по счёту {Count}",
            key, visitor.BannedUntilUtc, reason, visitor.BanCount);
    }

    internal static IPAddress Normalize(IPAddress address) =>
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6
            ? address.MapToIPv4()
            : address;

    private static bool IsTrusted(IPAddress address, HubGuardSettings guard)
    {
        if (IPAddress.IsLoopback(address))
            return true;
        if (guard.TrustLocalNetwork && IsPrivate(address))
            return true;
        return guard.TrustedAddresses.Any(trusted => Matches(address, trusted));
    }

    private static bool Matches(IPAddress address, string trusted)
    {
        var value = trusted.Trim();
        if (value.Length == 0)
            return false;

        var slash = value.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0)
            return IPAddress.TryParse(value, out var single) && single.Equals(address);

        // Only IPv4 networks with a prefix of 0 to 32 can match; any IPv6 entry with a slash never
        // matches.
        if (!IPAddress.TryParse(value[..slash], out var network) ||
            !int.TryParse(value[(slash + 1)..], out var prefix) || prefix is < 0 or > 32 ||
            network.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;

        // Address bytes come in network order; reversing them makes ToUInt32 read the first octet
        // as the high byte on a little-endian machine.
        var networkValue = BitConverter.ToUInt32(network.GetAddressBytes().Reverse().ToArray(), 0);
        var addressValue = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
        // A prefix of 0 is handled apart because C# masks a uint shift count to five bits, so a
        // shift by 32 would leave all ones instead of zero. For /24 the mask is 0xFFFFFF00.
        var mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        return (networkValue & mask) == (addressValue & mask);
    }

    private static bool IsPrivate(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return (bytes[0] & 0xFE) == 0xFC || (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80);
        return bytes[0] switch
        {
            10 => true,
            100 => bytes[1] is >= 64 and <= 127,
            172 => bytes[1] is >= 16 and <= 31,
            192 => bytes[1] == 168,
            169 => bytes[1] == 254,
            _ => false
        };
    }

    /// <summary>Что заблокировано сейчас, и как долго, — для раздела «Подключения»: к таким адресам не достучаться.</summary>
    public IReadOnlyList<BlockedAddress> Blocked()
    {
        var now = _timeProvider.GetUtcNow();
        // The ban end is read once per address, since a release may clear it meanwhile.
        return _visitors
            .Select(pair => (pair.Key, Visitor: pair.Value, Until: pair.Value.BannedUntilUtc))
            .Where(entry => entry.Until > now)
            .Select(entry => new BlockedAddress(entry.Key, entry.Until!.Value, entry.Visitor.BanCount,
                entry.Visitor.LastReason ?? string.Empty))
            .OrderBy(b => b.UntilUtc)
            .ToList();
    }

    /// <summary>Снимает запрет с адреса вручную.</summary>
    public bool Release(string address)
    {
        if (!_visitors.TryGetValue(address, out var visitor))
            return false;
        lock (visitor)
        {
            visitor.BannedUntilUtc = null;
            visitor.BanCount = 0;
            visitor.Failures.Clear();
            visitor.Recent.Clear();
        }
        _logger.LogInformation("Запрет с адреса {Address} снят администратором", address);
        return true;
    }

    /// <summary>
    /// Что прислать администратору — если по входу идёт шквал. Сообщение одно на серию, не чаще раза в час.
    /// </summary>
    public string? TakeAlarm(HubGuardSettings guard)
    {
        // The counter is reset on every call, even when no alarm is returned, so the 200 threshold
        // applies only to refusals since the previous call.
        var refused = Interlocked.Exchange(ref _refusedSinceAlarm, 0);
        var now = _timeProvider.GetUtcNow();
        // 200 — явный шквал; до него это обычный шум интернета, будить администратора незачем.
        if (!guard.NotifyOnAttack || refused < 200 || _lastAlarmUtc is { } last && now - last < TimeSpan.FromHours(1))
            return null;

        _lastAlarmUtc = now;
        var blocked = Blocked();
        return $"🛡 По порту центра идёт шквал подключений: отбито {refused} за последнее время.\n" +
               $"Закрытых адресов сейчас: {blocked.Count}.\n\n" +
               "Центр работает, внутрь никто не прошёл: без пропуска соединение обрывается. " +
               "Если канал станет узким, смените внешний порт на маршрутизаторе.";
    }

    /// <summary>Убирает давние записи, чтобы по уникальным адресам память не росла.</summary>
    public void Forget(HubGuardSettings guard)
    {
        var now = _timeProvider.GetUtcNow();
        foreach (var (key, visitor) in _visitors)
        {
            lock (visitor)
            {
                Trim(visitor.Recent, now, TimeSpan.FromMinutes(1));
                Trim(visitor.Failures, now, guard.FailureWindow);
                // Entries stay for BanMemory after their ban ends, so a client returning within a
                // day keeps its escalated BanCount.
                var banned = visitor.BannedUntilUtc is { } until && now - until < BanMemory;
                if (!banned && visitor.Active == 0 && visitor.Failures.IsEmpty && visitor.Recent.IsEmpty)
                    _visitors.TryRemove(key, out _);
            }
        }
    }

    private static void Trim(ConcurrentQueue<DateTimeOffset> marks, DateTimeOffset now, TimeSpan window)
    {
        while (marks.TryPeek(out var oldest) && now - oldest > window)
            marks.TryDequeue(out _);
    }
}

/// <summary>Адрес, под которым заблокировано соединение: для раздела «Подключения» в панели.</summary>
/// <param name="Address">Адрес клиента.</param>
/// <param name="UntilUtc">До какого момента не пускают.</param>
/// <param name="Times">Сколько раз этот адрес уже попадал в запрет — влияет на новый срок.</param>
/// <param name="Reason">Чем именно он насолил.</param>
public sealed record BlockedAddress(string Address, DateTimeOffset UntilUtc, int Times, string Reason)
{
    /// <summary>The same moment as <see cref="UntilUtc"/>, under the name the Access view reads.</summary>
    public DateTimeOffset Until => UntilUtc;
}
