namespace BackupManager.Hub.Notifications;

/// <summary>Чем закончилась попытка отправки: доставлено, ждёт ещё одной попытки
/// или дальше отправлять незачем.</summary>
public enum DeliveryOutcome
{
    /// <summary>
    /// Only RetryLater makes use of RetryAfter. The factories below set it to zero for the other
    /// outcomes.
    /// </summary>
    Delivered,
    RetryLater,
    Failed,
}

/// <param name="Outcome">Что случилось с сообщением у канала связи.</param>
/// <param name="RetryAfter">Пауза перед следующей попыткой, если <see cref="Outcome"/> это допускает.</param>
/// <param name="Error">Человекочитаемая причина неудачи.</param>
public sealed record DeliveryResult(
    DeliveryOutcome Outcome,
    TimeSpan RetryAfter,
    string? Error)
{
    /// <summary>
    /// One shared instance is used because the record is immutable.
    /// </summary>
    public static readonly DeliveryResult Delivered = new(DeliveryOutcome.Delivered, TimeSpan.Zero, null);

    public static DeliveryResult Failed(string error) => new(DeliveryOutcome.Failed, TimeSpan.Zero, error);

    /// <summary>
    /// When after is omitted, RetryAfter is TimeSpan.Zero. The caller decides what a zero pause
    /// means.
    /// </summary>
    public static DeliveryResult Retry(string error, TimeSpan after = default)
        => new(DeliveryOutcome.RetryLater, after, error);
}
