/*
 * What a drive reports of itself: identify's model, serial and firmware, and the Level 0
 * Discovery features InitProtocol.isAnySSC reads, with the SSC flags the window and the session
 * use (ANY_OPAL_SSC, OPAL10, OPAL20, OPAL1L for Opalite, Enterprise).
 */
using System;

namespace CYSARIA.IA.COM.Data
{
    public class OpalDiskInfo
    {
        public string serialNum = "";
        public string modelNum = "";
        public string firmwareRev = "";
        /// <summary>
        /// Set to 1 by OpalProtocol.properties once the drive has answered.
        /// </summary>
        public int Properties;

        public bool ANY_OPAL_SSC;
        public bool OPAL10;
        public bool OPAL20;
        public bool OPAL1L;
        public bool Enterprise;

        public bool TPer;
        public bool TPer_sync, TPer_async, TPer_ackNak, TPer_bufferMgt, TPer_streaming, TPer_comIDMgt;

        public bool Locking;
        public bool Locking_supported, Locking_enabled, Locking_locked, Locking_mediaEncrypt, Locking_MBREnabled, Locking_MBRDone;

        public bool Geometry;
        public bool Geometry_align;
        public UInt32 Geometry_logicalBlockSize;
        public UInt64 Geometry_alignmentGranularity, Geometry_lowestAlignedLBA;

        public UInt16 Enterprise_basecomID, Enterprise_numcomIDs;
        public bool Enterprise_rangeCrossing;

        public UInt16 OPAL10_basecomID, OPAL10_numcomIDs;

        public UInt16 OPAL20_basecomID, OPAL20_numcomIDs, OPAL20_numAdmins, OPAL20_numUsers;
        public byte OPAL20_initialPIN, OPAL20_revertedPIN;
        public bool OPAL20_rangeCrossing;

        public UInt16 OPAL1L_basecomID, OPAL1L_numcomIDs;
        public byte OPAL1L_initialPIN, OPAL1L_revertedPIN;
    }
}
