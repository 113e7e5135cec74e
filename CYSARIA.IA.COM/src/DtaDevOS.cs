/*
 * Lists the physical disks (Windows only): Win32_DiskDrive through WMI gives each disk's index,
 * model, serial number, firmware, PnP ID, bus and size; a disk holding the system drive letter is
 * marked; then each disk is opened and asked identify and Level 0 Discovery into its diskinfo.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace CYSARIA.IA.COM
{
    using CYSARIA.IA.COM.Data;

    public class DtaDevOS
    {
        public List<DiskInformation> DeviceInitialize()
        {
            List<DiskInformation> disks = new List<DiskInformation>();
            String systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject drive in searcher.Get())
                {
                    DiskInformation disk = new DiskInformation();
                    disk.PhyDriveIndex = Convert.ToInt32(drive["Index"]);
                    disk.Model = Convert.ToString(drive["Model"]);
                    disk.SMARTSerialNumber = Convert.ToString(drive["SerialNumber"]).Trim();
                    disk.FwVersion = Convert.ToString(drive["FirmwareRevision"]).Trim();
                    disk.PNPDeviceID = Convert.ToString(drive["PNPDeviceID"]);
                    disk._DeviceType = Convert.ToString(drive["InterfaceType"]);
                    disk.TotalLba = Convert.ToUInt64(drive["TotalSectors"]);
                    disk.DiskName = String.Format("Disk {0} : {1}", disk.PhyDriveIndex, disk.Model);
                    foreach (ManagementObject partition in drive.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            if (String.Equals(Convert.ToString(logical["DeviceID"]), systemDrive, StringComparison.OrdinalIgnoreCase))
                            {
                                disk.IsSystemDrive = true;
                            }
                        }
                    }
                    String path = String.Format(@"\\.\PhysicalDrive{0}", disk.PhyDriveIndex);
                    InitProtocol probe = new InitProtocol { info = disk };
                    probe.initOpalBase(path, disk._DeviceType);
                    if (probe.opalBase.init(path))
                    {
                        probe.isAnySSC();
                    }
                    probe.opalBase.CloseHandle();
                    disks.Add(disk);
                }
            }
            disks.Sort((a, b) => a.PhyDriveIndex.CompareTo(b.PhyDriveIndex));
            return disks;
        }
    }
}
