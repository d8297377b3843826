using UnityEngine;

namespace Presents;

internal struct FxRand
{
    uint _s;

    internal FxRand(int seed)
    {
        // A zero state would stay zero forever under xorshift, so it is replaced with 1.
        _s = unchecked((uint)(seed * -1640531535 + 0x9E3779B9));
        if (_s == 0) _s = 1;
        Next(); Next();   // bad seeds make the first draws badly correlated
    }

    internal uint Next()
    {
        _s ^= _s << 13;
        _s ^= _s >> 17;
        _s ^= _s << 5;
        return _s;
    }

    /// <summary>
    /// The low 24 bits over 2^24 give a value in [0, 1).
    /// </summary>
    internal float Value => (Next() & 0xFFFFFF) / 16777216f;
    internal float Range(float a, float b) => a + (b - a) * Value;
    /// <summary>
    /// n must be positive; zero divides by zero.
    /// </summary>
    internal int Below(int n) => (int)(Next() % (uint)n);

    // a point inside the unit ball, cube-root radius for a uniform fill
    internal Vector3 Ball()
    {
        float z = Range(-1, 1), a = Range(0, 6.2832f), r = Mathf.Sqrt(1 - z * z);
        return new Vector3(r * Mathf.Cos(a), z, r * Mathf.Sin(a)) * Mathf.Pow(Value, 0.333f);
    }

    internal static FxRand Any = new FxRand(System.Environment.TickCount);
}
