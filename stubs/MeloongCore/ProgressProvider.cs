// Replacement for the outside library MeloongCore, written from the launcher's calls.
namespace MeloongCore;

/// <summary>Progress of one piece of work, 0 to 1, placed on the span Start..Finish of its owner's bar.</summary>
public class ProgressProvider(double start = 0, double finish = 1)
{
    /// <summary>Why a value is set.</summary>
    public enum ChildrenAction
    {
        None,
        ChildChanged
    }

    private readonly object Gate = new();
    private double Value;

    public double Start { get; } = start;
    public double Finish { get; } = finish;

    /// <summary>Raised with the new value (0 to 1) after each change.</summary>
    public event Action<double>? ProgressChanged;

    /// <summary>Sets the value, clamped to 0..1. With allowDecrease false a smaller value than the current one is ignored.</summary>
    public void Set(double value, bool allowDecrease = true, ChildrenAction action = ChildrenAction.None)
    {
        value = double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
        lock (Gate)
        {
            if (!allowDecrease && value < Value) return;
            Value = value;
        }
        ProgressChanged?.Invoke(value);
    }

    public double Get()
    {
        lock (Gate) return Value;
    }

    /// <summary>The start of the span and the part of it done: their sum is the place on the owner's bar.</summary>
    public (double, double) GetRaw() => (Start, Get() * (Finish - Start));
}
