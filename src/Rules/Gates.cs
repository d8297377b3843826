using System.Collections.Generic;

namespace Presents.Rules;

/// <summary>The host's switches that a roll must respect, taken at the moment of the roll.</summary>
internal sealed class Gates
{
    internal readonly bool HostileOpen;        // false once the day's hostile cap is reached
    internal readonly bool EnemiesEnabled;
    internal readonly HashSet<Outcome> Disabled;

    internal Gates(bool hostileOpen, bool enemiesEnabled, HashSet<Outcome> disabled)
    {
        HostileOpen = hostileOpen;
        EnemiesEnabled = enemiesEnabled;
        // Null means nothing is switched off, so Contains never has to be guarded.
        Disabled = disabled ?? new HashSet<Outcome>();
    }
}
