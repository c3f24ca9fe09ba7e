namespace SyneRen.Core.Injection.Strategies;

/// <summary>Inserts nothing, so a compat entry naming "None" keeps an app out of injection.</summary>
public sealed class NullStrategy : InjectionStrategy
{
    public override string Name => "None";
    public override bool Inject(string text, nint hwnd) => false;
}
