/*
 * Byte-order helpers: the Opal headers and Discovery data are big-endian, the host is not.
 */
using System;

namespace CYSARIA.IA.COM.Device
{
    public class ReFormat
    {
        public static UInt32 SWAP32(UInt32 value)
        {
            return ((value & 0x000000FF) << 24) | ((value & 0x0000FF00) << 8) |
                   ((value & 0x00FF0000) >> 8) | ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Reads count big-endian bytes of data from offset as one unsigned number.
        /// </summary>
        public static UInt64 BigEndian(byte[] data, int offset, int count)
        {
            UInt64 value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }
    }
}
