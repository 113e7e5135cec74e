/*
 * The 56-byte header in front of every command and reply: ComPacket, Packet and SubPacket, laid
 * out and packed as on the wire. Multi-byte fields hold their values byte-swapped (ReFormat.SWAP32),
 * so a copy in host order puts them on the wire big-endian.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSARIA.IA.COM.Data
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OPALComPacket
    {
        public UInt32 reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] extendedComID;
        public UInt32 outstandingData;
        public UInt32 minTransfer;
        public UInt32 length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OPALPacket
    {
        public UInt32 TSN;
        public UInt32 HSN;
        public UInt32 seqNumber;
        public UInt16 reserved;
        public UInt16 ackType;
        public UInt32 acknowledgement;
        public UInt32 length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OPALDataSubPacket
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] reserved0;
        public UInt16 kind;
        public UInt32 length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OPALHeader
    {
        public OPALComPacket cp;
        public OPALPacket pkt;
        public OPALDataSubPacket subpkt;
    }
}
