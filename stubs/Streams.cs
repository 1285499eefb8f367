// Stand-in for the Windows Runtime buffer types that the Bluetooth LE API hands values in
// (Windows.Storage.Streams, CryptographicBuffer and the IBuffer.ToArray extension).
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams {
    public interface IBuffer {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes) {
            Bytes = (byte[])bytes.Clone();
        }

        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public class DataReader {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) {
            // Only buffers made by this stub are accepted; any other IBuffer throws
            // InvalidCastException, whereas the Windows reader takes any buffer.
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value) {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.Security.Cryptography {
    public static class CryptographicBuffer {
        public static IBuffer CreateFromByteArray(byte[] value) {
            return new ByteBuffer(value);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime {
    public static class WindowsRuntimeBufferExtensions {
        public static byte[] ToArray(this IBuffer source) {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}
