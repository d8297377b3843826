/*
 * Each frame this ticks the network, then host logic only on the host, then local outcomes.
 */
using UnityEngine;

namespace Presents;

internal sealed class Runner : MonoBehaviour
{
    internal static Runner Instance;

    void Awake() => Instance = this;

    void Update()
    {
        Net.Tick();
        if (Net.IsHost) HostSide.Tick();
        OutcomeLocal.Tick();
    }
}
