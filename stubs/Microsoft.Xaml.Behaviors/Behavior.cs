// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served here); holds only what this project uses.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// A behaviour attached to one element of type T: Attach sets AssociatedObject and calls
/// OnAttached; Detach calls OnDetaching and clears it. It is a DependencyObject so behaviours can
/// declare dependency properties.
/// </summary>
public abstract class Behavior<T> : DependencyObject where T : DependencyObject
{
    protected T AssociatedObject { get; private set; } = null!;

    public void Attach(T associatedObject)
    {
        AssociatedObject = associatedObject;
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject is null) return;
        OnDetaching();
        AssociatedObject = null!;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}
