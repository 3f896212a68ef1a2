using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace UpdateBuilder
{
    /// <summary>
    /// CRC-32 (IEEE) como HashAlgorithm; el calculo lo hace System.IO.Hashing.Crc32.
    /// El hash sale en big-endian: "123456789" da CBF43926.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private readonly System.IO.Hashing.Crc32 _crc = new System.IO.Hashing.Crc32();

        public override void Initialize()
        {
            _crc.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _crc.Append(new ReadOnlySpan<byte>(array, ibStart, cbSize));
        }

        protected override byte[] HashFinal()
        {
            byte[] hash = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(hash, _crc.GetCurrentHashAsUInt32());
            return hash;
        }
    }
}
