// Stand-in for Unity Netcode's FastBufferWriter/FastBufferReader and Unity.Collections'
// Allocator: real byte buffers. Like Netcode's, copies of a buffer share one state, so a
// `using` copy still writes to the same bytes. Not Unity Netcode.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        sealed class State { internal byte[] Data; internal int Position; internal int MaxSize; }
        State state;

        /// <summary>A writer of the given size; it grows only up to maxSize, when that is larger.</summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            state = new State { Data = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Span<byte> target = Reserve(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(target, ref copy);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length : size;
            new ReadOnlySpan<byte>(value, offset, count).CopyTo(Reserve(count));
        }

        public byte[] ToArray() => state == null ? new byte[0] : new ReadOnlySpan<byte>(state.Data, 0, state.Position).ToArray();

        Span<byte> Reserve(int count)
        {
            if (state == null) throw new InvalidOperationException("The writer is not initialized.");
            int needed = state.Position + count;
            if (needed > state.Data.Length)
            {
                if (needed > state.MaxSize) throw new OverflowException("Writing past the end of the buffer.");
                Array.Resize(ref state.Data, Math.Min(state.MaxSize, Math.Max(needed, state.Data.Length * 2)));
            }
            var span = new Span<byte>(state.Data, state.Position, count);
            state.Position = needed;
            return span;
        }

        /// <summary>
        /// Dispose does nothing in this stub and the allocator argument is ignored, since the bytes
        /// live in a managed array; Netcode's writer frees its native buffer here.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class State { internal byte[] Data; internal int Position; }
        readonly State state;

        public FastBufferReader(FastBufferWriter writer, Unity.Collections.Allocator allocator) : this(writer.ToArray()) { }
        internal FastBufferReader(byte[] data) { state = new State { Data = data }; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadByteSafe(out byte value) { value = Take(1)[0]; }

        ReadOnlySpan<byte> Take(int count)
        {
            if (state.Position + count > state.Data.Length) throw new OverflowException("Reading past the end of the buffer.");
            var span = new ReadOnlySpan<byte>(state.Data, state.Position, count);
            state.Position += count;
            return span;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Netcode's reader, which frees its native copy
        /// of the bytes.
        /// </summary>
        public void Dispose() { }
    }
}
