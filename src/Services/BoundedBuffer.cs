namespace BackupManager.Hub.Services;

/// <summary>
/// A memory buffer for a file downloaded from a storage: it refuses to grow past
/// <paramref name="limit"/> bytes, since the size a storage lists need not be the size it serves.
/// </summary>
internal sealed class BoundedBuffer(long limit) : MemoryStream
{
    public override void Write(byte[] buffer, int offset, int count)
    {
        if (Position + count > limit)
        {
            throw new InvalidDataException($"файл больше {limit} байт, хотя в списке файлов хранилища он меньше");
        }
        base.Write(buffer, offset, count);
    }

    public override void WriteByte(byte value) => Write([value], 0, 1);
}
