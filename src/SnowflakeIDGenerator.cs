namespace Garretor.Distributed.ID;

public interface IIDGenerator<T>
{
    T NextId();
}

/// <summary>
/// Milliseconds since 2020, 10 bits of worker id, 12 of sequence. When the sequence runs out or the
/// clock goes back, it goes on from the last millisecond, so ids keep rising.
/// </summary>
public class SnowflakeIDGenerator(long workerId) : IIDGenerator<long>
{
    private readonly object _lock = new();
    private long _lastMillisecond, _sequence;

    public long NextId()
    {
        lock (_lock)
        {
            var millisecond = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1577836800000, _lastMillisecond);
            _sequence = millisecond == _lastMillisecond ? _sequence + 1 : 0;
            if (_sequence == 4096)
            {
                millisecond++;
                _sequence = 0;
            }
            _lastMillisecond = millisecond;
            return millisecond << 22 | (workerId & 1023) << 12 | _sequence;
        }
    }
}
