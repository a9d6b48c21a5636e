namespace BackupManager.Hub.Data;

/// <summary>Чем кончилась правка получателя.</summary>
public enum RecipientChange
{
    Updated,

    /// <summary>Получателя с таким адресом нет.</summary>
    NotFound,

    /// <summary>Новый адрес уже занят другим получателем того же канала.</summary>
    ChatTaken,
}
