/*
 * One open drive: init opens the device path, CloseHandle closes it, and in between the trusted
 * send and receive (IF-SEND / IF-RECV) carry Opal ComPackets and Discovery, and identify reads the
 * drive's model, serial number and firmware revision.
 */
using System;
using CYSARIA.IA.COM.Data;

namespace CYSARIA.IA.COM.Interfaces
{
    public interface IOpalBase
    {
        bool init(string devicePath);

        void CloseHandle();

        /// <summary>
        /// IF-SEND of the whole buffer to the ComID under the security protocol; 0 or an error.
        /// </summary>
        int trustedSend(byte protocol, UInt16 comID, byte[] buffer);

        /// <summary>
        /// IF-RECV from the ComID under the security protocol into the whole buffer; 0 or an error.
        /// </summary>
        int trustedReceive(byte protocol, UInt16 comID, byte[] buffer);

        int identify(OpalDiskInfo disk_info);
    }
}
