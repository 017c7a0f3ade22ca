namespace Shared.Base.Types;

/// <summary>
/// A point in time, passed to the periodic Process calls.
/// </summary>
public sealed class Time
{
    private readonly DateTimeOffset _value;

    public Time(DateTimeOffset value)
    {
        _value = value;
    }

    public static Time Now => new(DateTimeOffset.Now);

    public DateTimeOffset ToDateTimeOffset() => _value;

    public override string ToString() => _value.ToString("O");
}
