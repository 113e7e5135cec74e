/*
 * A reply from the drive: init reads the 56-byte header and splits the SubPacket payload into
 * tokens; the getters then answer each token's kind and value by its index.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CYSARIA.IA.COM
{
    using CYSARIA.IA.COM.Data;
    using CYSARIA.IA.COM.Device;

    public class DtaResponse
    {
        /// <summary>
        /// Copied from the reply in host order, so its multi-byte fields are byte-swapped.
        /// </summary>
        public OPALHeader header;
        /// <summary>
        /// Each token's bytes, header included.
        /// </summary>
        private List<Byte[]> response = new List<Byte[]>();

        public void init(Byte[] buffer)
        {
            Int32 pos = Marshal.SizeOf(typeof(OPALHeader));
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            this.header = (OPALHeader)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(OPALHeader));
            pin.Free();
            this.response.Clear();
            Int32 end = pos + (Int32)ReFormat.SWAP32(this.header.subpkt.length);
            while (pos < end)
            {
                Byte first = buffer[pos];
                Int32 length = 1;
                if (first >= 0x80 && first < 0xC0)
                {
                    length = 1 + (first & 0x0F);
                }
                else if (first >= 0xC0 && first < 0xE0)
                {
                    length = 2 + (((first & 0x07) << 8) | buffer[pos + 1]);
                }
                else if (first >= 0xE0 && first < 0xE4)
                {
                    length = 4 + (Int32)ReFormat.BigEndian(buffer, pos + 1, 3);
                }
                Byte[] token = new Byte[length];
                Buffer.BlockCopy(buffer, pos, token, 0, length);
                this.response.Add(token);
                pos += length;
            }
        }

        /// <summary>
        /// Bytes in front of an atom's data: none for a tiny atom, 1, 2 or 4 for a short, medium
        /// or long atom.
        /// </summary>
        private static Int32 headerLength(Byte first)
        {
            return first < 0x80 ? 0 : (first < 0xC0 ? 1 : (first < 0xE0 ? 2 : 4));
        }

        /// <summary>
        /// A control token as itself; an atom as DTA_TOKENID_BYTESTRING, _SINT or _UINT.
        /// </summary>
        public OPAL_TOKEN tokenIs(Int32 tokenNum)
        {
            Byte first = this.response[tokenNum][0];
            Boolean bytestring, signed;
            if (first < 0x80)
            {
                bytestring = false;
                signed = (first & 0x40) != 0;
            }
            else if (first < 0xC0)
            {
                bytestring = (first & 0x20) != 0;
                signed = (first & 0x10) != 0;
            }
            else if (first < 0xE0)
            {
                bytestring = (first & 0x10) != 0;
                signed = (first & 0x08) != 0;
            }
            else if (first < 0xE4)
            {
                bytestring = (first & 0x02) != 0;
                signed = (first & 0x01) != 0;
            }
            else
            {
                return (OPAL_TOKEN)first;
            }
            return bytestring ? OPAL_TOKEN.DTA_TOKENID_BYTESTRING : (signed ? OPAL_TOKEN.DTA_TOKENID_SINT : OPAL_TOKEN.DTA_TOKENID_UINT);
        }

        public Int32 getTokenCount()
        {
            return this.response.Count;
        }

        public UInt64 getUint64(Int32 tokenNum)
        {
            Byte[] token = this.response[tokenNum];
            if (token[0] < 0x80)
            {
                return (UInt64)(token[0] & 0x3F);
            }
            Int32 skip = headerLength(token[0]);
            return ReFormat.BigEndian(token, skip, token.Length - skip);
        }

        public UInt32 getUint32(Int32 tokenNum)
        {
            return (UInt32)this.getUint64(tokenNum);
        }

        public Byte getUint8(Int32 tokenNum)
        {
            return (Byte)this.getUint64(tokenNum);
        }

        /// <summary>
        /// A byte string's data as ASCII text.
        /// </summary>
        public String getString(Int32 tokenNum)
        {
            Byte[] token = this.response[tokenNum];
            Int32 skip = headerLength(token[0]);
            return Encoding.ASCII.GetString(token, skip, token.Length - skip);
        }

        /// <summary>
        /// The token's bytes, its header included.
        /// </summary>
        public Byte[] getRawToken(Int32 tokenNum)
        {
            return this.response[tokenNum];
        }
    }
}
