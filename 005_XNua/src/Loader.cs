/*
 * Reads a precompiled chunk from a stream as little-endian binary. LoadChunk checks the header,
 * then passes the same Loader to Prototype.Load, which reads every later field through LoadByte,
 * LoadInt, LoadNumber and LoadString. All reads share one stream position, so values must be read
 * in exactly the order they were written. A mismatch or an early end of stream stops the load
 * through LoadError, which throws LoadException instead of returning.
 */
using XNua;
using System;
using System.IO;
using System.Text;

namespace XNua
{
    public class Loader
    {
        /// <summary>
        /// Used only in error messages; the one-argument constructor leaves it null, which string
        /// concatenation renders as empty text.
        /// </summary>
        public string Name;
        private Stream src;
      
        public static byte[] LUA_SIGNATURE =
          { 27, (byte)'L', (byte)'u', (byte)'a' };
        public static byte VERSION_FORMAT = 0x50;
        public static byte VERSION_MAJOR = 0x50;
        public static double TEST_NUMBER = 3.1415926535897933e7;

        public Loader(string name, Stream src)
        {
            Name = name;
            this.src = src;
        }

        public Loader(Stream src)
            : this(null, src)
        {
        }

        public string LoadString()
        {
            int size = LoadInt();
            // A size of zero yields null rather than an empty string.
            if (size == 0) {
                return null;
            }

            byte[] bytes = LoadBlock(size);
            StringBuilder sb = new StringBuilder(size - 1);
            // The block's last byte is dropped and each other byte becomes one char with the same
            // code, so a size of 4 reads four bytes and returns three characters.
            for (int i = 0; i < bytes.Length - 1; i++)
            {
                sb.Append(Convert.ToChar(bytes[i]));
            }
            return sb.ToString();
        }

        public int LoadInt()
        {
            int x = 0;
            for (int i = 0; i < 4; i++)
            {
                // Bytes arrive lowest first: 01 02 00 00 gives 0x0201, or 513. A fourth byte of
                // 0x80 or more makes the result negative, which is rejected, so callers only see 0
                // to int.MaxValue.
                x |= LoadByte() << (i * 8);
            }
            if (x < 0) {
                LoadError("bad integer in " + Name);
            }
            return x;
        }

        public double LoadNumber()
        {
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++) {
                bytes[i] = LoadByte();
            }
            // BinaryReader decodes the eight bytes as a little-endian IEEE 754 double.
            return new BinaryReader(new MemoryStream(bytes)).ReadDouble();
        }

        public byte LoadByte()
        {
            int b = src.ReadByte();
            if (b == -1)
            {
                // LoadError throws, so the cast below never sees -1.
                LoadError("unexpected EOF");
            }
            return (byte)b;
        }

        public byte[] LoadBlock(int size)
        {
            MemoryStream block = new MemoryStream();
            byte[] buffer = new byte[Math.Min(size, 4096)];
            int remaining = size;
            while (remaining > 0)
            {
                // Read may return fewer bytes than asked for, so the loop runs until size bytes
                // are copied; a count of zero means the stream ended early.
                int n = src.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                if (n <= 0)
                {
                    LoadError("unexpected EOF");
                }
                block.Write(buffer, 0, n);
                remaining -= n;
            }
            return block.ToArray();
        }

        public void LoadHeader()
        {
            LoadSignature();
            byte version = LoadByte();
            // With both bounds at 0x50, only that exact byte passes; messages print the high and
            // low nibble, so 0x51 shows as 5.1.
            if (version > VERSION_FORMAT) {
                LoadError(Name + " is too new: read version " +
                    (version / 16) + "." + (version % 16) +
                    "; expected at most " +
                    (VERSION_FORMAT / 16) + "." + (VERSION_FORMAT % 16));
            }
            if (version < VERSION_MAJOR) {
                LoadError(Name + " is too old: read version " +
                    (version / 16) + "." + (version % 16) +
                    "; expected at least " +
                    (VERSION_MAJOR / 16) + "." +
                    (VERSION_MAJOR % 16));
            }
            // This byte is read and ignored.
            LoadByte();
            TestSize(4, "int");
            TestSize(4, "size_t");
            TestSize(4, "Instruction");
            TestSize(OpSizes.SIZE_OP, "OP");
            TestSize(OpSizes.SIZE_A, "A");
            TestSize(OpSizes.SIZE_B, "B");
            TestSize(OpSizes.SIZE_C, "C");
            TestSize(8, "number");
            double x = LoadNumber();
            // Both sides are truncated to whole numbers, so only 31415926 must match and the
            // fraction is ignored.
            if ((long)x != (long)TEST_NUMBER) {
                LoadError("unknown number format in " + Name);
            }
        }

        public void LoadSignature()
        {
            for (int i = 0; i < LUA_SIGNATURE.Length; i++) {
                if (LUA_SIGNATURE[i] != LoadByte()) {
                    LoadError("bad signature in " + Name);
                }
            }
        }

        public Prototype LoadChunk()
        {
            LoadHeader();
            return Prototype.Load(this);
        }

        public void LoadError(string err)
        {
            throw new LoadException(err);
        }

        private void TestSize(byte size, string what)
        { 
            byte s = LoadByte();
            if (s != size) {
                LoadError("virtual machine mismatch in " + Name +
                    ": size of " + what + " is " + size +
                    " but read " + s);
            } 
        }
    }
}
