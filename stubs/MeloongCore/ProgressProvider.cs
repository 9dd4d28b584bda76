// Replacement for the outside library MeloongCore.
namespace MeloongCore;

public class ProgressProvider(double start = 0, double finish = 1)
{
    public enum ChildrenAction { None, ChildChanged }

    private double Value;
    public double Start { get; } = start;
    public double Finish { get; } = finish;
    public event Action<double>? ProgressChanged;

    public void Set(double value, bool allowDecrease = true, ChildrenAction action = ChildrenAction.None)
    {
        value = double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
        lock (this)
        {
            if (!allowDecrease && value < Value) return;
            Value = value;
        }
        ProgressChanged?.Invoke(value);
    }

    public double Get() => Volatile.Read(ref Value);

    /// <summary>Own value and the children's share; together this provider's own 0..1. No children are kept here, so the second is 0.</summary>
    public (double, double) GetRaw() => (Get(), 0);
}
