namespace SyneRen.Core.Injection.Strategies;

/// <summary>
/// One way of putting text into a window. <see cref="Name"/> is the name CompatTable entries use.
/// </summary>
public abstract class InjectionStrategy
{
    public abstract string Name { get; }

    /// <summary>True when the text was inserted into <paramref name="hwnd"/>.</summary>
    public abstract bool Inject(string text, nint hwnd);
}
