// Stand-in for FishNet's serializers (FishNet.Serializing): a little-endian byte writer and reader, with a writer pool.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    public class Writer
    {
        private byte[] _buffer = new byte[64];
        private int _length;

        internal Writer()
        {
        }

        public void WriteBoolean(bool value) => WriteUInt8Unpacked(value ? (byte)1 : (byte)0);

        public void WriteUInt8Unpacked(byte value)
        {
            Reserve(1)[0] = value;
        }

        public void WriteInt8Unpacked(sbyte value) => WriteUInt8Unpacked(unchecked((byte)value));

        public void WriteInt32(int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
        }

        public void WriteSingle(float value)
        {
            BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);
        }

        public void WriteVector3(Vector3 value)
        {
            WriteSingle(value.x);
            WriteSingle(value.y);
            WriteSingle(value.z);
        }

        /// <summary>Length in bytes (-1 for null), then the UTF-8 bytes.</summary>
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }

            int count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Encoding.UTF8.GetBytes(value, Reserve(count));
        }

        internal byte[] ToArray()
        {
            byte[] copy = new byte[_length];
            Array.Copy(_buffer, copy, _length);
            return copy;
        }

        internal void Clear()
        {
            _length = 0;
        }

        private Span<byte> Reserve(int count)
        {
            if (_length + count > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            }

            Span<byte> span = new Span<byte>(_buffer, _length, count);
            _length += count;
            return span;
        }
    }

    public class PooledWriter : Writer
    {
        internal PooledWriter()
        {
        }

        /// <summary>Gives the writer back to the pool for reuse.</summary>
        public void Store() => WriterPool.Store(this);
    }

    public static class WriterPool
    {
        private static readonly Stack<PooledWriter> _free = new Stack<PooledWriter>();

        public static PooledWriter Retrieve()
        {
            PooledWriter writer = _free.Count > 0 ? _free.Pop() : new PooledWriter();
            writer.Clear();
            return writer;
        }

        internal static void Store(PooledWriter writer)
        {
            writer.Clear();
            if (!_free.Contains(writer))
            {
                _free.Push(writer);
            }
        }
    }

    public class Reader
    {
        private readonly byte[] _data;
        private int _position;

        internal Reader(byte[] data)
        {
            _data = data ?? Array.Empty<byte>();
        }

        public bool ReadBoolean() => ReadUInt8Unpacked() != 0;

        public byte ReadUInt8Unpacked() => Take(1)[0];

        public sbyte ReadInt8Unpacked() => unchecked((sbyte)ReadUInt8Unpacked());

        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public Vector3 ReadVector3()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            return new Vector3(x, y, z);
        }

        public string ReadStringAllocated()
        {
            int count = ReadInt32();
            if (count < 0)
            {
                return null;
            }

            return Encoding.UTF8.GetString(Take(count));
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count > _data.Length - _position)
            {
                throw new InvalidOperationException("Read past the end of the message: " + count + " bytes wanted, " + (_data.Length - _position) + " left.");
            }

            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }
    }

    public class PooledReader : Reader
    {
        internal PooledReader(byte[] data) : base(data)
        {
        }
    }
}
