/*
 * Builds one ComPacket: the 56-byte header followed by the method call encoded as tokens (tiny,
 * short, medium and long atoms, and the one-byte control tokens). complete closes the call and
 * sets the three header lengths; getCmdBuffer hands the packet to exec in whole 512-byte blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CYSARIA.IA.COM
{
    using CYSARIA.IA.COM.Constants;
    using CYSARIA.IA.COM.Data;
    using CYSARIA.IA.COM.Device;

    public class DtaCommand : OpalConstants
    {
        private static readonly int HEADER_SIZE = Marshal.SizeOf(typeof(OPALHeader));
        /// <summary>
        /// Its multi-byte fields are kept byte-swapped, as setHSN and setTSN receive them.
        /// </summary>
        public OPALHeader header;
        private Byte[] cmdbuf = new Byte[MAX_BUFFER_LENGTH];
        /// <summary>
        /// Next free byte of cmdbuf; the payload starts right after the header.
        /// </summary>
        private Int32 bufferpos;

        public DtaCommand()
        {
            this.reset();
        }

        public DtaCommand(OPAL_UID InvokingUid, OPAL_METHOD method)
        {
            this.reset(InvokingUid, method);
        }

        /// <summary>
        /// Clears the header and leaves an empty payload.
        /// </summary>
        public void reset()
        {
            this.header = default(OPALHeader);
            this.header.cp.extendedComID = new byte[4];
            this.header.subpkt.reserved0 = new byte[6];
            Array.Clear(this.cmdbuf, 0, this.cmdbuf.Length);
            this.bufferpos = HEADER_SIZE;
        }

        /// <summary>
        /// Starts a method call: CALL, the invoking UID, the method UID.
        /// </summary>
        public void reset(OPAL_UID InvokingUid, OPAL_METHOD method)
        {
            this.reset();
            this.addToken(OPAL_TOKEN.CALL);
            this.addToken(InvokingUid);
            this.addUid(OPALMETHOD, (int)method);
        }

        /// <summary>
        /// Replaces the invoking UID token, which follows CALL, with a 9-byte UID token.
        /// </summary>
        public void changeInvokingUid(Byte[] Invoker)
        {
            Buffer.BlockCopy(Invoker, 0, this.cmdbuf, HEADER_SIZE + 1, Invoker.Length);
        }

        public void addToken(OPAL_TOKEN token)
        {
            this.cmdbuf[this.bufferpos++] = (Byte)token;
        }

        public void addToken(OPAL_TINY_ATOM token)
        {
            this.cmdbuf[this.bufferpos++] = (Byte)token;
        }

        /// <summary>
        /// A tiny atom below 64, else a short atom with the fewest big-endian bytes.
        /// </summary>
        public void addToken(UInt64 number)
        {
            if (number < 64)
            {
                this.cmdbuf[this.bufferpos++] = (Byte)number;
                return;
            }
            Int32 length = 1;
            while (length < 8 && (number >> (8 * length)) != 0)
            {
                length++;
            }
            this.cmdbuf[this.bufferpos++] = (Byte)(0x80 | length);
            for (Int32 i = length - 1; i >= 0; i--)
            {
                this.cmdbuf[this.bufferpos++] = (Byte)(number >> (8 * i));
            }
        }

        /// <summary>
        /// A byte string of the text's ASCII bytes: a short atom up to 15 bytes, a medium atom up
        /// to 2047, else a long atom.
        /// </summary>
        public void addToken(String text)
        {
            Byte[] data = Encoding.ASCII.GetBytes(text);
            if (data.Length < 16)
            {
                this.cmdbuf[this.bufferpos++] = (Byte)(0xA0 | data.Length);
            }
            else if (data.Length < 2048)
            {
                this.cmdbuf[this.bufferpos++] = (Byte)(0xD0 | (data.Length >> 8));
                this.cmdbuf[this.bufferpos++] = (Byte)data.Length;
            }
            else
            {
                this.cmdbuf[this.bufferpos++] = 0xE2;
                this.cmdbuf[this.bufferpos++] = (Byte)(data.Length >> 16);
                this.cmdbuf[this.bufferpos++] = (Byte)(data.Length >> 8);
                this.cmdbuf[this.bufferpos++] = (Byte)data.Length;
            }
            this.addToken(data);
        }

        /// <summary>
        /// Appends bytes that are already encoded as tokens.
        /// </summary>
        public void addToken(Byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, this.cmdbuf, this.bufferpos, bytes.Length);
            this.bufferpos += bytes.Length;
        }

        public void addToken(OPAL_UID uid)
        {
            this.addUid(OPALUID, (int)uid);
        }

        private void addUid(Byte[,] table, Int32 row)
        {
            this.cmdbuf[this.bufferpos++] = 0xA8;
            for (Int32 i = 0; i < 8; i++)
            {
                this.cmdbuf[this.bufferpos++] = table[row, i];
            }
        }

        /// <summary>
        /// With EOD, ends the call with ENDOFDATA and an empty status list. Then sets the
        /// SubPacket length to the payload, pads the payload to 4 bytes, and sets the Packet and
        /// ComPacket lengths around it.
        /// </summary>
        public void complete(bool EOD = true)
        {
            if (EOD)
            {
                this.addToken(OPAL_TOKEN.ENDOFDATA);
                this.addToken(OPAL_TOKEN.STARTLIST);
                this.addToken(0UL);
                this.addToken(0UL);
                this.addToken(0UL);
                this.addToken(OPAL_TOKEN.ENDLIST);
            }
            this.header.subpkt.length = ReFormat.SWAP32((UInt32)(this.bufferpos - HEADER_SIZE));
            while ((this.bufferpos - HEADER_SIZE) % 4 != 0)
            {
                this.cmdbuf[this.bufferpos++] = 0;
            }
            UInt32 packet = (UInt32)(this.bufferpos - HEADER_SIZE + Marshal.SizeOf(typeof(OPALDataSubPacket)));
            this.header.pkt.length = ReFormat.SWAP32(packet);
            this.header.cp.length = ReFormat.SWAP32(packet + (UInt32)Marshal.SizeOf(typeof(OPALPacket)));
        }

        public void setHSN(UInt32 HSN)
        {
            this.header.pkt.HSN = HSN;
        }

        public void setTSN(UInt32 TSN)
        {
            this.header.pkt.TSN = TSN;
        }

        public void setcomID(UInt16 comID)
        {
            this.header.cp.extendedComID[0] = (Byte)(comID >> 8);
            this.header.cp.extendedComID[1] = (Byte)comID;
            this.header.cp.extendedComID[2] = 0;
            this.header.cp.extendedComID[3] = 0;
        }

        /// <summary>
        /// The header copied in host order in front of the payload, padded to whole 512-byte
        /// blocks.
        /// </summary>
        public Byte[] getCmdBuffer()
        {
            GCHandle pin = GCHandle.Alloc(this.cmdbuf, GCHandleType.Pinned);
            Marshal.StructureToPtr(this.header, pin.AddrOfPinnedObject(), false);
            pin.Free();
            Byte[] buffer = new Byte[(this.bufferpos + 511) / 512 * 512];
            Buffer.BlockCopy(this.cmdbuf, 0, buffer, 0, this.bufferpos);
            return buffer;
        }
    }
}
