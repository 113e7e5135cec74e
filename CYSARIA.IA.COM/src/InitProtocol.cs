/*
 * Ties one disk to its open drive: initOpalBase creates the drive class for the disk's bus, exec
 * carries a command to the drive and its reply back, isAnySSC reads identify and Level 0 Discovery
 * into the disk's diskinfo, and InfoQuery turns that diskinfo into the window's Query text.
 */
using System;
using System.Text;
using System.Threading;

namespace CYSARIA.IA.COM
{
    using CYSARIA.IA.COM.Constants;
    using CYSARIA.IA.COM.Data;
    using CYSARIA.IA.COM.Device;
    using CYSARIA.IA.COM.Interfaces;

    public class InitProtocol
    {
        public DiskInformation info;
        /// <summary>
        /// The device path, \\.\PhysicalDriveN, set by initOpalBase.
        /// </summary>
        public String deviceName = "";
        public IOpalBase opalBase;
        /// <summary>
        /// When true, DtaSession sends passwords as plain byte strings instead of PBKDF2 hashes.
        /// </summary>
        public Boolean no_hash_passwords = false;

        /// <summary>
        /// IDE disks take ATA pass-through; SCSI, NVMe and USB disks take SCSI pass-through.
        /// </summary>
        public void initOpalBase(String symbolicName, String deviceType)
        {
            this.deviceName = symbolicName;
            if (String.Equals(deviceType, "IDE", StringComparison.OrdinalIgnoreCase))
            {
                this.opalBase = new AtaDrive();
            }
            else
            {
                this.opalBase = new ScsiDrive();
            }
        }

        /// <summary>
        /// Sends the command to the ComID it names, then receives until the drive has the reply
        /// ready (a ComPacket with outstanding data but no length means not yet) and parses it into
        /// response. Returns 0 or the transport error.
        /// </summary>
        public Int32 exec(DtaCommand cmd, DtaResponse response, UInt32 protocol)
        {
            Byte[] buffer = cmd.getCmdBuffer();
            UInt16 comID = (UInt16)((cmd.header.cp.extendedComID[0] << 8) | cmd.header.cp.extendedComID[1]);
            Int32 rc = this.opalBase.trustedSend((Byte)protocol, comID, buffer);
            if (rc != 0)
            {
                Console.WriteLine(String.Format("IF-SEND failed : {0}", rc));
                return rc;
            }
            Byte[] reply = new Byte[OpalConstants.MAX_BUFFER_LENGTH];
            while (true)
            {
                rc = this.opalBase.trustedReceive((Byte)protocol, comID, reply);
                if (rc != 0)
                {
                    Console.WriteLine(String.Format("IF-RECV failed : {0}", rc));
                    return rc;
                }
                response.init(reply);
                if (response.header.cp.length != 0 || response.header.cp.outstandingData == 0)
                {
                    return 0;
                }
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Identify and Level 0 Discovery (IF-RECV, protocol 1, ComID 1) into info.diskinfo, on a
        /// drive the caller has opened. True when the drive has an Opal SSC.
        /// </summary>
        public Boolean isAnySSC()
        {
            OpalDiskInfo disk = this.info.diskinfo;
            this.opalBase.identify(disk);
            Byte[] d = new Byte[2048];
            if (this.opalBase.trustedReceive(0x01, 0x0001, d) != 0)
            {
                Console.WriteLine("Level 0 Discovery failed");
                return false;
            }
            // The header's first field counts the bytes after itself; features start at 48.
            Int64 end = Math.Min(4 + (Int64)ReFormat.BigEndian(d, 0, 4), d.Length);
            for (Int32 pos = 48; pos + 5 <= end; pos += 4 + d[pos + 3])
            {
                Byte f = d[pos + 4];
                switch ((Int32)ReFormat.BigEndian(d, pos, 2))
                {
                    case 0x0001:
                        disk.TPer = true;
                        disk.TPer_sync = (f & 0x01) != 0;
                        disk.TPer_async = (f & 0x02) != 0;
                        disk.TPer_ackNak = (f & 0x04) != 0;
                        disk.TPer_bufferMgt = (f & 0x08) != 0;
                        disk.TPer_streaming = (f & 0x10) != 0;
                        disk.TPer_comIDMgt = (f & 0x40) != 0;
                        break;
                    case 0x0002:
                        disk.Locking = true;
                        disk.Locking_supported = (f & 0x01) != 0;
                        disk.Locking_enabled = (f & 0x02) != 0;
                        disk.Locking_locked = (f & 0x04) != 0;
                        disk.Locking_mediaEncrypt = (f & 0x08) != 0;
                        disk.Locking_MBREnabled = (f & 0x10) != 0;
                        disk.Locking_MBRDone = (f & 0x20) != 0;
                        break;
                    case 0x0003:
                        disk.Geometry = true;
                        disk.Geometry_align = (f & 0x01) != 0;
                        disk.Geometry_logicalBlockSize = (UInt32)ReFormat.BigEndian(d, pos + 12, 4);
                        disk.Geometry_alignmentGranularity = ReFormat.BigEndian(d, pos + 16, 8);
                        disk.Geometry_lowestAlignedLBA = ReFormat.BigEndian(d, pos + 24, 8);
                        break;
                    case 0x0100:
                        disk.Enterprise = true;
                        disk.Enterprise_basecomID = (UInt16)ReFormat.BigEndian(d, pos + 4, 2);
                        disk.Enterprise_numcomIDs = (UInt16)ReFormat.BigEndian(d, pos + 6, 2);
                        disk.Enterprise_rangeCrossing = (d[pos + 8] & 0x01) != 0;
                        break;
                    case 0x0200:
                        disk.OPAL10 = true;
                        disk.OPAL10_basecomID = (UInt16)ReFormat.BigEndian(d, pos + 4, 2);
                        disk.OPAL10_numcomIDs = (UInt16)ReFormat.BigEndian(d, pos + 6, 2);
                        break;
                    case 0x0203:
                        disk.OPAL20 = true;
                        disk.OPAL20_basecomID = (UInt16)ReFormat.BigEndian(d, pos + 4, 2);
                        disk.OPAL20_numcomIDs = (UInt16)ReFormat.BigEndian(d, pos + 6, 2);
                        disk.OPAL20_rangeCrossing = (d[pos + 8] & 0x01) != 0;
                        disk.OPAL20_numAdmins = (UInt16)ReFormat.BigEndian(d, pos + 9, 2);
                        disk.OPAL20_numUsers = (UInt16)ReFormat.BigEndian(d, pos + 11, 2);
                        disk.OPAL20_initialPIN = d[pos + 13];
                        disk.OPAL20_revertedPIN = d[pos + 14];
                        break;
                    case 0x0301:
                        disk.OPAL1L = true;
                        disk.OPAL1L_basecomID = (UInt16)ReFormat.BigEndian(d, pos + 4, 2);
                        disk.OPAL1L_numcomIDs = (UInt16)ReFormat.BigEndian(d, pos + 6, 2);
                        disk.OPAL1L_initialPIN = d[pos + 13];
                        disk.OPAL1L_revertedPIN = d[pos + 14];
                        break;
                }
            }
            disk.ANY_OPAL_SSC = disk.OPAL10 || disk.OPAL20 || disk.OPAL1L;
            return disk.ANY_OPAL_SSC;
        }

        public Boolean isEprise()
        {
            return this.info.diskinfo.Enterprise;
        }

        /// <summary>
        /// The drive's identity and each Discovery feature it reported, one line each.
        /// </summary>
        public String InfoQuery()
        {
            OpalDiskInfo d = this.info.diskinfo;
            StringBuilder text = new StringBuilder();
            text.Append("Model : " + d.modelNum.Trim() + "\rSerial Number : " + d.serialNum.Trim() + "\rFirmware : " + d.firmwareRev.Trim());
            if (d.TPer)
            {
                text.Append("\rTPer : Sync = " + YN(d.TPer_sync) + ", Async = " + YN(d.TPer_async) + ", AckNak = " + YN(d.TPer_ackNak)
                    + ", BufferMgmt = " + YN(d.TPer_bufferMgt) + ", Streaming = " + YN(d.TPer_streaming) + ", ComIDMgmt = " + YN(d.TPer_comIDMgt));
            }
            if (d.Locking)
            {
                text.Append("\rLocking : Supported = " + YN(d.Locking_supported) + ", Enabled = " + YN(d.Locking_enabled) + ", Locked = " + YN(d.Locking_locked)
                    + ", MediaEncrypt = " + YN(d.Locking_mediaEncrypt) + ", MBREnabled = " + YN(d.Locking_MBREnabled) + ", MBRDone = " + YN(d.Locking_MBRDone));
            }
            if (d.Geometry)
            {
                text.Append("\rGeometry : Align = " + YN(d.Geometry_align) + ", LogicalBlockSize = " + d.Geometry_logicalBlockSize
                    + ", AlignmentGranularity = " + d.Geometry_alignmentGranularity + ", LowestAlignedLBA = " + d.Geometry_lowestAlignedLBA);
            }
            if (d.Enterprise)
            {
                text.Append(String.Format("\rEnterprise : BaseComID = 0x{0:X4}, NumComIDs = {1}, RangeCrossing = {2}", d.Enterprise_basecomID, d.Enterprise_numcomIDs, YN(d.Enterprise_rangeCrossing)));
            }
            if (d.OPAL10)
            {
                text.Append(String.Format("\rOpal 1.0 : BaseComID = 0x{0:X4}, NumComIDs = {1}", d.OPAL10_basecomID, d.OPAL10_numcomIDs));
            }
            if (d.OPAL20)
            {
                text.Append(String.Format("\rOpal 2.0 : BaseComID = 0x{0:X4}, NumComIDs = {1}, InitialPIN = 0x{2:X2}, RevertedPIN = 0x{3:X2}, NumAdmins = {4}, NumUsers = {5}, RangeCrossing = {6}",
                    d.OPAL20_basecomID, d.OPAL20_numcomIDs, d.OPAL20_initialPIN, d.OPAL20_revertedPIN, d.OPAL20_numAdmins, d.OPAL20_numUsers, YN(d.OPAL20_rangeCrossing)));
            }
            if (d.OPAL1L)
            {
                text.Append(String.Format("\rOpalite : BaseComID = 0x{0:X4}, NumComIDs = {1}, InitialPIN = 0x{2:X2}, RevertedPIN = 0x{3:X2}",
                    d.OPAL1L_basecomID, d.OPAL1L_numcomIDs, d.OPAL1L_initialPIN, d.OPAL1L_revertedPIN));
            }
            return text.ToString();
        }

        private static String YN(Boolean flag)
        {
            return flag ? "Y" : "N";
        }
    }
}
