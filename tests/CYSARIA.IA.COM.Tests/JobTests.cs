/*
 * One test per library job, run as the window runs it: OpalProtocol on an InitProtocol whose
 * opalBase is the drive stand-in, opened, identified and discovered first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CYSARIA.IA.COM;
using CYSARIA.IA.COM.Data;
using CYSARIA.IA.COM.StandIn;
using Xunit;

namespace CYSARIA.IA.COM.Tests
{
    public class JobTests
    {
        internal const string Password = "CYSARIA";
        internal readonly OpalDrive drive = new OpalDrive();
        internal readonly InitProtocol init;
        internal readonly OpalProtocol opal;

        public JobTests()
        {
            this.init = new InitProtocol { info = new DiskInformation(), opalBase = this.drive };
            this.init.opalBase.init(@"\\.\PhysicalDrive1");
            this.init.isAnySSC();
            this.opal = new OpalProtocol(this.init);
            this.opal.properties();
        }

        internal JobTests SetUp()
        {
            Assert.Equal(0, this.opal.initialSetup(Password));
            return this;
        }

        [Fact]
        public void MsidIsRead()
        {
            Assert.Equal(this.drive.Msid, this.opal.getMsidPassword());
            Assert.Equal(0, this.opal.printDefaultPassword());
        }

        [Fact]
        public void PropertiesAreExchanged()
        {
            Assert.Equal(OpalDrive.MaxComPacketSize, this.opal.tperMaxPacket);
            Assert.Equal(OpalDrive.MaxIndTokenSize, this.opal.tperMaxToken);
            Assert.Equal(1, this.init.info.diskinfo.Properties);
        }

        [Fact]
        public void QueryShowsIdentityAndDiscovery()
        {
            Assert.True(this.init.info.diskinfo.OPAL20);
            string text = this.init.InfoQuery();
            Assert.Contains("Model : " + this.drive.Model, text);
            Assert.Contains("Locking : Supported = Y, Enabled = N, Locked = N", text);
            Assert.Contains("Opal 2.0 : BaseComID = 0x1000", text);
        }

        [Fact]
        public void InitialSetupTakesOwnershipAndActivates()
        {
            this.SetUp();
            Assert.Equal((int)OPALSTATUSCODE.NOT_AUTHORIZED, this.opal.setSIDPassword(this.drive.Msid, "x"));
            Assert.Equal(0x09, this.drive.LockingSPLifecycle);
            Assert.True(this.drive.MbrEnable && this.drive.MbrDone);
            Assert.False(this.drive.Ranges[0].ReadLockEnabled || this.drive.Ranges[0].ReadLocked);
            Assert.True(this.init.isAnySSC() && this.init.info.diskinfo.Locking_enabled);
        }

        [Fact]
        public void SidPasswordIsChanged()
        {
            this.SetUp();
            Assert.Equal(0, this.opal.setSIDPassword(Password, "NewSid", true, true));
            Assert.Equal(1, this.opal.setSIDPassword(Password, "Other", true, true));
            Assert.Equal(0, this.opal.setSIDPassword("NewSid", "Other", true, true));
        }

        [Fact]
        public void Admin1PasswordIsChangedThenSetsMbrDone()
        {
            this.SetUp();
            this.drive.MbrDone = false;
            Assert.Equal(0, this.opal.setPassword(Password, "Admin1", "Admin1New"));
            Assert.Equal(0, this.opal.setMBRDone(true, "Admin1New"));
            Assert.True(this.drive.MbrDone);
            Assert.Equal(1, this.opal.setMBRDone(true, Password));
        }

        [Fact]
        public void RangeIsSetUpRekeyedAndListed()
        {
            this.SetUp();
            int key = this.drive.Ranges[1].Key;
            Assert.Equal(0, this.opal.setupLockingRange(1, 2048, 409600, Password));
            Assert.NotEqual(key, this.drive.Ranges[1].Key);
            Assert.Equal(0, this.opal.listLockingRanges(Password, -1));
            Assert.Contains("\rLR : 1, Begin = 2048, for 409600", this.opal.printLockingRange);
            Assert.Contains("\rLR : 8, Begin = 0, for 0", this.opal.printLockingRange);
        }

        [Fact]
        public void LockStateIsUnlockReadOnlyOrLock()
        {
            this.SetUp();
            Assert.Equal(0, this.opal.setLockingRange(1, 3, Password));
            Assert.True(this.drive.Ranges[1].ReadLocked && this.drive.Ranges[1].WriteLocked);
            Assert.Equal(0, this.opal.setLockingRange(1, 2, Password));
            Assert.True(!this.drive.Ranges[1].ReadLocked && this.drive.Ranges[1].WriteLocked);
            Assert.Equal(0, this.opal.setLockingRange(1, 1, Password));
            Assert.False(this.drive.Ranges[1].ReadLocked || this.drive.Ranges[1].WriteLocked);
        }

        [Fact]
        public void RangeIsEnabledAndDisabled()
        {
            this.SetUp();
            Assert.Equal(0, this.opal.enableLockingRange(2, Password));
            Assert.True(this.drive.Ranges[2].ReadLockEnabled && this.drive.Ranges[2].WriteLockEnabled);
            Assert.Equal(0, this.opal.disableLockingRange(2, 0, Password));
            Assert.False(this.drive.Ranges[2].ReadLockEnabled || this.drive.Ranges[2].WriteLockEnabled);
        }

        [Fact]
        public void UsbUnlockOpensTheGlobalRangeAndTurnsShadowingOff()
        {
            this.SetUp();
            Assert.Equal(0, this.opal.enableLockingRange(0, Password));
            Assert.Equal(0, this.opal.setLockingRange(0, 3, Password));
            Assert.Equal(0, this.opal.setLockingRange(0, 1, Password));
            Assert.Equal(0, this.opal.setMBREnable(false, Password));
            Assert.False(this.drive.Ranges[0].ReadLocked || this.drive.Ranges[0].WriteLocked || this.drive.MbrEnable);
        }

        [Fact]
        public void PbaIsLoadedInChunksThenUnloaded()
        {
            this.SetUp();
            byte[] image = new byte[5000];
            new Random(7).NextBytes(image);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            this.drive.MbrEnable = this.drive.MbrDone = false;

            Assert.Equal(0, this.opal.loadPBA(Password, path));
            Assert.Equal(0, this.opal.setMBREnable(true, Password));
            Assert.Equal(0, this.opal.setMBRDone(true, Password));
            File.Delete(path);

            Assert.Equal(100, this.opal.uploadPercentage);
            Assert.Equal(3, this.opal.printLoadPercentage.Split('\r').Count(l => l.Contains(" of 5000 ")));
            Assert.Equal(image, this.drive.Mbr.Take(image.Length));
            Assert.True(this.drive.MbrEnable && this.drive.MbrDone);

            Assert.Equal(0, this.opal.disableLockingRange(0, 0, Password));
            Assert.Equal(0, this.opal.setMBREnable(false, Password));
            Assert.False(this.drive.MbrEnable);
        }

        [Fact]
        public void PsidRevertBringsFactoryState()
        {
            this.SetUp();
            Assert.Equal(0, this.opal.revertTPer(this.drive.Psid, 1, 0));
            Assert.Equal(0x08, this.drive.LockingSPLifecycle);
            Assert.Equal(0, this.opal.initialSetup("Again"));
        }

        [Fact]
        public void RevertTPerBringsMsidBackAsSidPassword()
        {
            this.SetUp();
            int key = this.drive.Ranges[0].Key;
            Assert.Equal(0, this.opal.revertTPer(Password, 0, 0));
            Assert.Equal(0x08, this.drive.LockingSPLifecycle);
            Assert.NotEqual(key, this.drive.Ranges[0].Key);
            Assert.Equal(0, this.opal.takeOwnership("Again"));
        }

        [Fact]
        public void RevertNoEraseKeepsTheGlobalKey()
        {
            this.SetUp();
            int key = this.drive.Ranges[0].Key;
            Assert.Equal(0, this.opal.disableLockingRange(0, 0, Password));
            Assert.Equal(0, this.opal.setMBREnable(false, Password));
            Assert.Equal(0, this.opal.revertLockingSP(Password, 1));
            Assert.Equal(0x08, this.drive.LockingSPLifecycle);
            Assert.Equal(key, this.drive.Ranges[0].Key);
            Assert.Equal(0, this.opal.activateLockingSP(Password));
        }
    }
}
