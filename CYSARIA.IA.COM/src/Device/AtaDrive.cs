/*
 * An Opal drive on an IDE (ATA) bus (Windows only): ATA pass-through with TRUSTED SEND (5Eh) and
 * TRUSTED RECEIVE (5Ch) for IF-SEND / IF-RECV, and IDENTIFY DEVICE (ECh) for identify. Opening and
 * closing the drive are ScsiDrive's.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CYSARIA.IA.COM.Device
{
    using CYSARIA.IA.COM.Data;

    public class AtaDrive : ScsiDrive
    {
        private const UInt32 IOCTL_ATA_PASS_THROUGH = 0x0004D02C;
        private const UInt16 ATA_FLAGS_DRDY_REQUIRED = 0x01, ATA_FLAGS_DATA_IN = 0x02, ATA_FLAGS_DATA_OUT = 0x04;

        [StructLayout(LayoutKind.Sequential)]
        private struct ATA_PASS_THROUGH_EX
        {
            public UInt16 Length, AtaFlags;
            public Byte PathId, TargetId, Lun, ReservedAsUchar;
            public UInt32 DataTransferLength, TimeOutValue, ReservedAsUlong;
            public UIntPtr DataBufferOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] PreviousTaskFile;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] CurrentTaskFile;
        }

        /// <summary>
        /// Runs one command from its task file (features, count, LBA low, mid, high, device,
        /// command); returns the Windows error, else the error bit of the returned status.
        /// </summary>
        private Int32 ataCmd(Byte[] taskFile, Byte[] data, Boolean dataIn)
        {
            ATA_PASS_THROUGH_EX apt = new ATA_PASS_THROUGH_EX();
            apt.Length = (UInt16)Marshal.SizeOf(typeof(ATA_PASS_THROUGH_EX));
            apt.AtaFlags = (UInt16)(ATA_FLAGS_DRDY_REQUIRED | (dataIn ? ATA_FLAGS_DATA_IN : ATA_FLAGS_DATA_OUT));
            apt.DataTransferLength = (UInt32)data.Length;
            apt.TimeOutValue = 20;
            apt.DataBufferOffset = (UIntPtr)(UInt32)apt.Length;
            apt.PreviousTaskFile = new Byte[8];
            apt.CurrentTaskFile = taskFile;
            Int32 rc = this.passThrough(IOCTL_ATA_PASS_THROUGH, ref apt, apt.Length, data, dataIn);
            return rc != 0 ? rc : (apt.CurrentTaskFile[6] & 0x01);
        }

        /// <summary>
        /// TRUSTED SEND / RECEIVE: the protocol in features, the length in 512-byte blocks in
        /// count and LBA low, the ComID in LBA mid and high.
        /// </summary>
        private Int32 trusted(Byte command, Byte protocol, UInt16 comID, Byte[] buffer)
        {
            Int32 blocks = buffer.Length / 512;
            Byte[] taskFile = { protocol, (Byte)blocks, (Byte)(blocks >> 8), (Byte)comID, (Byte)(comID >> 8), 0, command, 0 };
            return this.ataCmd(taskFile, buffer, command == 0x5C);
        }

        public override Int32 trustedSend(Byte protocol, UInt16 comID, Byte[] buffer)
        {
            return this.trusted(0x5E, protocol, comID, buffer);
        }

        public override Int32 trustedReceive(Byte protocol, UInt16 comID, Byte[] buffer)
        {
            return this.trusted(0x5C, protocol, comID, buffer);
        }

        /// <summary>
        /// IDENTIFY DEVICE: serial in words 10-19, firmware in 23-26, model in 27-46, each word's
        /// two characters swapped. The serial keeps its padding, as the password salt uses it.
        /// </summary>
        public override Int32 identify(OpalDiskInfo disk_info)
        {
            Byte[] id = new Byte[512];
            Int32 rc = this.ataCmd(new Byte[] { 0, 1, 0, 0, 0, 0, 0xEC, 0 }, id, true);
            if (rc != 0)
            {
                return rc;
            }
            for (Int32 i = 0; i < id.Length; i += 2)
            {
                Byte b = id[i];
                id[i] = id[i + 1];
                id[i + 1] = b;
            }
            disk_info.serialNum = Encoding.ASCII.GetString(id, 20, 20);
            disk_info.firmwareRev = Encoding.ASCII.GetString(id, 46, 8).Trim();
            disk_info.modelNum = Encoding.ASCII.GetString(id, 54, 40).Trim();
            return 0;
        }
    }
}
