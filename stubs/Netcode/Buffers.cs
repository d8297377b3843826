// Stand-in for the network library (Unity.Netcode): message buffers, values byte for byte, little-endian.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode;

// The bytes live in a class behind the struct, so a copy handed to a callback writes into the same buffer.
public struct FastBufferWriter : IDisposable
{
    sealed class Buf { internal byte[] Data; internal int Pos, Max; }
    readonly Buf _b;

    // size is the starting capacity; the buffer grows up to maxSize (at least size).
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        _b = new Buf { Data = new byte[size], Max = Math.Max(size, maxSize) };
    }

    Buf B => _b?.Data != null ? _b : throw new ObjectDisposedException(nameof(FastBufferWriter));

    internal void WriteBytes(ReadOnlySpan<byte> src)
    {
        var b = B;
        if ((long)b.Pos + src.Length > b.Max)
            throw new OverflowException($"Writing {src.Length} bytes at {b.Pos} passes the buffer's maximum size {b.Max}.");
        if (b.Pos + src.Length > b.Data.Length)
            Array.Resize(ref b.Data, (int)Math.Min(b.Max, Math.Max(b.Pos + src.Length, 2L * b.Data.Length)));
        src.CopyTo(b.Data.AsSpan(b.Pos));
        b.Pos += src.Length;
    }

    // The value's own memory, which is little-endian on every machine this runs on.
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        T v = value;
        WriteBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1)));
    }

    // An int byte count (-1 for null), then the UTF-8 bytes.
    public void WriteValueSafe(string s)
    {
        byte[] bytes = s == null ? null : Encoding.UTF8.GetBytes(s);
        WriteValueSafe(bytes?.Length ?? -1);
        if (bytes != null) WriteBytes(bytes);
    }

    public byte[] ToArray() => B.Data.AsSpan(0, B.Pos).ToArray();

    public void Dispose() { if (_b != null) _b.Data = null; }
}

public struct FastBufferReader
{
    sealed class Buf { internal byte[] Data; internal int Pos; }
    readonly Buf _b;

    // Reads from its own copy of the bytes.
    public FastBufferReader(byte[] data, Allocator allocator)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        _b = new Buf { Data = (byte[])data.Clone() };
    }

    Buf B => _b?.Data != null ? _b : throw new ObjectDisposedException(nameof(FastBufferReader));
    public int Position => B.Pos;
    public int Length => B.Data.Length;
    public bool TryBeginRead(int bytes) => bytes >= 0 && B.Pos + bytes <= B.Data.Length;

    internal ReadOnlySpan<byte> ReadBytes(int n)
    {
        var b = B;
        if (!TryBeginRead(n))
            throw new OverflowException($"Reading {n} bytes at {b.Pos} passes the end of a {b.Data.Length}-byte message.");
        var s = new ReadOnlySpan<byte>(b.Data, b.Pos, n);
        b.Pos += n;
        return s;
    }

    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = default;
        var dst = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
        ReadBytes(dst.Length).CopyTo(dst);
    }

    // The real one trusts an earlier TryBeginRead; this one checks anyway, so a mistake throws instead of reading garbage.
    public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);

    public void ReadValueSafe(out string s)
    {
        ReadValueSafe(out int n);
        s = n < 0 ? null : Encoding.UTF8.GetString(ReadBytes(n));
    }
}
