using System.Collections.Generic;
using System.IO;
using Jaldeto.BGdcComs;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Reads a parameter backup file: int32 format version, int32 record count, per record a
    /// uint16 object number, a byte sub number, a byte data length and the data, and last a
    /// uint32 CRC-32 of every byte before it, all little-endian.
    /// </summary>
    public static class BackupFile
    {
        public const int FormatVersion = 1;

        /// <summary>
        /// Each record becomes a write telegram, in file order.
        /// </summary>
        public static List<AcyclicTelegram> Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            List<AcyclicTelegram> telegrams = new List<AcyclicTelegram>();

            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                if (reader.ReadInt32() != FormatVersion)
                    throw new FormatVersionException();

                int count = reader.ReadInt32();

                for (int i = 0; i < count; i++)
                {
                    AcyclicTelegram telegram = new AcyclicTelegram();
                    telegram.ControlByte = 0xC1;
                    telegram.ObjectNumber = reader.ReadUInt16();
                    telegram.SubNumber = reader.ReadByte();
                    telegram.Data = reader.ReadBytes(reader.ReadByte());
                    telegrams.Add(telegram);
                }

                int crcOffset = (int)reader.BaseStream.Position;

                if (reader.ReadUInt32() != Crc32(bytes, crcOffset))
                    throw new CrcException();
            }
            return telegrams;
        }

        /// <summary>
        /// CRC-32 of the first count bytes, as zlib's crc32 computes it.
        /// </summary>
        public static uint Crc32(byte[] bytes, int count)
        {
            uint crc = 0xFFFFFFFF;

            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
