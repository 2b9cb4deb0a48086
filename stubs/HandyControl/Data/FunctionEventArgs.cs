// Stand-in for the HandyControl package (not served here); holds only what this project uses.
namespace HandyControl.Data;

/// <summary>Event data carrying the new value of a control (NumericUpDown.ValueChanged, TimePicker.SelectedTimeChanged).</summary>
public class FunctionEventArgs<T> : EventArgs
{
    public FunctionEventArgs(T info) => Info = info;

    public T Info { get; }
}
