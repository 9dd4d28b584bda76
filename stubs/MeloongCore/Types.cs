// Replacement for the outside library MeloongCore, written from the launcher's calls.
namespace MeloongCore;

/// <summary>A value that is either a T1 or a T2.</summary>
public readonly struct OneOf<T1, T2>
{
    private readonly object? Value;

    private OneOf(object? value) => Value = value;

    public bool Is<T>() => Value is T;

    public T As<T>() => Value is T value ? value : throw new InvalidCastException($"值不是 {typeof(T).Name}。");

    public static implicit operator OneOf<T1, T2>(T1 value) => new(value);
    public static implicit operator OneOf<T1, T2>(T2 value) => new(value);
}

/// <summary>A closed range Min..Max; a null end is open.</summary>
public class ValueRange<T> where T : class, IComparable<T>
{
    public ValueRange() { }

    public ValueRange(T? min, T? max)
    {
        Min = min;
        Max = max;
    }

    public T? Min { get; init; }
    public T? Max { get; init; }

    public bool Contains(T value) =>
        (Min is null || value.CompareTo(Min) >= 0) && (Max is null || value.CompareTo(Max) <= 0);

    public override string ToString() => $"[{Min?.ToString() ?? "*"}, {Max?.ToString() ?? "*"}]";
}
