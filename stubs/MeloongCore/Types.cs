// Replacement for the outside library MeloongCore.
namespace MeloongCore;

public readonly struct OneOf<T1, T2>
{
    private readonly object? Value;
    private OneOf(object? value) => Value = value;
    public bool Is<T>() => Value is T;
    public T As<T>() => (T)Value!;
    public static implicit operator OneOf<T1, T2>(T1 value) => new(value);
    public static implicit operator OneOf<T1, T2>(T2 value) => new(value);
}

public class ValueRange<T>(T? min = null, T? max = null) where T : class, IComparable<T>
{
    public T? Min { get; init; } = min;
    public T? Max { get; init; } = max;
    public bool Contains(T value) => (Min is null || value.CompareTo(Min) >= 0) && (Max is null || value.CompareTo(Max) <= 0);
    public override string ToString() => $"[{Min?.ToString() ?? "*"}, {Max?.ToString() ?? "*"}]";
}
