/*
 * One physical disk as DtaDevOS.DeviceInitialize finds it: what Windows reports of it, and in
 * diskinfo what the drive itself answers to identify and Level 0 Discovery.
 */
using System;

namespace CYSARIA.IA.COM.Data
{
    public class DiskInformation
    {
        public string DiskName = "";
        public int PhyDriveIndex;
        public UInt64 TotalLba;
        public string PNPDeviceID = "";
        /// <summary>
        /// The bus as Windows names it: "IDE", "SCSI", "USB"; InitProtocol.initOpalBase picks the
        /// drive class from it.
        /// </summary>
        public string _DeviceType = "";
        public string Model = "";
        public string SMARTSerialNumber = "";
        public string FwVersion = "";
        public bool IsSystemDrive;
        public OpalDiskInfo diskinfo = new OpalDiskInfo();
    }
}
