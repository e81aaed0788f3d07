// Stand-in for Netcode's FastBufferWriter/FastBufferReader: a byte buffer that serializes values for
// named messages; writing past the maximum size or reading past the end throws OverflowException.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode;

public sealed class FastBufferWriter : IDisposable
{
    private byte[] buffer;
    private bool disposed;

    // maxSize -1 (or below size): the buffer never grows past size.
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        buffer = new byte[size];
        MaxCapacity = Math.Max(size, maxSize);
    }

    public int Position { get; private set; }
    public int Length => Position;
    private int MaxCapacity { get; }

    // Raw little-endian bytes of bool, byte, int, long, float, enums...
    public void WriteValueSafe<T>(in T value) where T : unmanaged =>
        Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

    // An int length in chars, then UTF-16 chars.
    public void WriteValueSafe(string s)
    {
        var chars = MemoryMarshal.AsBytes(s.AsSpan()).ToArray();
        Reserve(sizeof(int) + chars.Length);
        WriteValueSafe(s.Length);
        Write(chars);
    }

    // Writes `size` bytes of value starting at `offset` (-1: all of it).
    public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) =>
        Write(value.AsSpan(offset, size == -1 ? value.Length - offset : size));

    public byte[] ToArray() => buffer.AsSpan(0, Position).ToArray();

    public void Dispose()
    {
        disposed = true;
        buffer = Array.Empty<byte>();
        Position = 0;
    }

    private void Write(ReadOnlySpan<byte> bytes)
    {
        Reserve(bytes.Length);
        bytes.CopyTo(buffer.AsSpan(Position));
        Position += bytes.Length;
    }

    // Grows the buffer for count more bytes, or throws past the maximum size.
    private void Reserve(int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if ((long)Position + count > MaxCapacity)
            throw new OverflowException($"Writing {count} bytes at {Position} goes past the writer's maximum size of {MaxCapacity} bytes.");
        if (Position + count > buffer.Length)
            Array.Resize(ref buffer, (int)Math.Min(MaxCapacity, Math.Max(Position + count, 2L * buffer.Length)));
    }
}

public sealed class FastBufferReader
{
    private readonly byte[] buffer;

    // Stand-in constructor: reads a received payload.
    public FastBufferReader(byte[] buffer) => this.buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));

    public int Length => buffer.Length;
    public int Position { get; private set; }

    public void ReadValueSafe<T>(out T value) where T : unmanaged =>
        value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

    public void ReadValueSafe(out string s)
    {
        if (Length - Position < sizeof(int)) throw Past(sizeof(int));
        var length = MemoryMarshal.Read<int>(buffer.AsSpan(Position));
        long bytes = 2L * length;
        if (length < 0 || bytes > Length - Position - sizeof(int)) throw Past(bytes);
        Position += sizeof(int);
        var chars = Take((int)bytes);
        s = new string(MemoryMarshal.Cast<byte, char>(chars));
    }

    // Reads size bytes into value at offset (a null array is made big enough).
    public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
    {
        var bytes = Take(size);
        value ??= new byte[offset + size];
        bytes.CopyTo(value.AsSpan(offset, size));
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Length - Position) throw Past(count);
        var span = buffer.AsSpan(Position, count);
        Position += count;
        return span;
    }

    private OverflowException Past(long count) =>
        new($"Reading {count} bytes at {Position} goes past the end of the {Length}-byte buffer.");
}
