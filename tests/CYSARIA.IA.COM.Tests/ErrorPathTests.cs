/*
 * The error paths the jobs rest on: refused passwords, refused states and ranges, replies that
 * sendCommand must reject, and the two password tokens DtaHashPwd makes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CYSARIA.IA.COM;
using CYSARIA.IA.COM.Data;
using CYSARIA.IA.COM.Interfaces;
using CYSARIA.IA.COM.StandIn;
using Xunit;

namespace CYSARIA.IA.COM.Tests
{
    public class ErrorPathTests
    {
        /// <summary>
        /// Answers every IF-RECV with the bytes a test gives it.
        /// </summary>
        class CannedReply : IOpalBase
        {
            public byte[] Reply = new byte[512];
            public bool init(string devicePath) { return true; }
            public void CloseHandle() { }
            public int trustedSend(byte protocol, ushort comID, byte[] buffer) { return 0; }
            public int trustedReceive(byte protocol, ushort comID, byte[] buffer) { this.Reply.CopyTo(buffer, 0); return 0; }
            public int identify(OpalDiskInfo disk_info) { return 0; }
        }

        /// <summary>
        /// Hands every call on to the drive stand-in and keeps the last command sent.
        /// </summary>
        class Recorder : IOpalBase
        {
            public OpalDrive Drive = new OpalDrive();
            public DtaResponse Sent = new DtaResponse();
            public bool init(string devicePath) { return true; }
            public void CloseHandle() { }
            public int trustedSend(byte protocol, ushort comID, byte[] buffer) { this.Sent.init(buffer); return this.Drive.trustedSend(protocol, comID, buffer); }
            public int trustedReceive(byte protocol, ushort comID, byte[] buffer) { return this.Drive.trustedReceive(protocol, comID, buffer); }
            public int identify(OpalDiskInfo disk_info) { return this.Drive.identify(disk_info); }
        }

        [Fact]
        public void WrongPasswordIsNotAuthorizedAndChangesNothing()
        {
            JobTests t = new JobTests().SetUp();
            Assert.Equal(1, t.opal.setLockingRange(0, 3, "Wrong"));
            Assert.False(t.drive.Ranges[0].ReadLocked);
            Assert.Equal(1, t.opal.setSIDPassword("Wrong", "Other", true, true));
            Assert.Equal(1, t.opal.revertTPer("Wrong", 0, 0));
            Assert.Equal(1, t.opal.revertTPer("Wrong", 1, 0));
            Assert.Equal(0x09, t.drive.LockingSPLifecycle);
            Assert.Equal(0, t.opal.setSIDPassword(JobTests.Password, "Other", true, true));
        }

        [Fact]
        public void RefusedStatesAndRangesReturnTheirCodes()
        {
            JobTests t = new JobTests().SetUp();
            Assert.Equal(133, t.opal.activateLockingSP(JobTests.Password));
            // The refused Activate has ended its session, so the next job opens one.
            Assert.Equal(0, t.opal.setLockingRange(1, 3, JobTests.Password));
            Assert.Equal(131, t.opal.setLockingRange(1, 6, JobTests.Password));
            Assert.Equal(129, t.opal.setupLockingRange(0, 0, 100, JobTests.Password));
            Assert.True(t.drive.Ranges[1].ReadLocked);
        }

        [Fact]
        public void EpriseStartSendsTheChallengeAndFailsWhenItIsRefused()
        {
            Recorder device = new Recorder();
            InitProtocol init = new InitProtocol { info = new DiskInformation(), opalBase = device };
            init.isAnySSC();
            init.info.diskinfo.Enterprise = true;
            // The stand-in has no Enterprise SSC, so it refuses the authentication after the session opens.
            DtaSession session = new DtaSession(init);
            Assert.Equal(0x87, session.start(OPAL_UID.OPAL_ADMINSP_UID, "abc", OPAL_UID.OPAL_SID_UID));
            Assert.Equal("Challenge", device.Sent.getString(6));
            Assert.Equal(34, device.Sent.getRawToken(7).Length);
            Assert.Equal(OPAL_TOKEN.ENDNAME, device.Sent.tokenIs(8));
            Assert.Equal(OPAL_TOKEN.ENDLIST, device.Sent.tokenIs(9));
            session.DeleteSession();

            session = new DtaSession(init);
            session.dontHashPwd();
            Assert.Equal(0x87, session.start(OPAL_UID.OPAL_ADMINSP_UID, "abc", OPAL_UID.OPAL_SID_UID));
            Assert.Equal("abc", device.Sent.getString(7));
            Assert.Equal(OPAL_TOKEN.ENDNAME, device.Sent.tokenIs(8));
        }

        [Fact]
        public void SendCommandRejectsZeroLengthsAndMissingStatus()
        {
            CannedReply device = new CannedReply();
            InitProtocol init = new InitProtocol { info = new DiskInformation(), opalBase = device };
            DtaSession session = new DtaSession(init);
            DtaCommand cmd = new DtaCommand(OPAL_UID.OPAL_SMUID_UID, OPAL_METHOD.PROPERTIES);
            cmd.complete(true);
            Assert.Equal(0x88, session.sendCommand(cmd, new DtaResponse()));

            DtaCommand reply = new DtaCommand();
            foreach (byte b in new byte[] { 0xF0, 0x01, 0x02, 0x03, 0x04, 0xF1 })
            {
                reply.addToken(new byte[] { b });
            }
            reply.complete(false);
            device.Reply = reply.getCmdBuffer();
            Assert.Equal(0x89, session.sendCommand(cmd, new DtaResponse()));
        }

        [Fact]
        public void PasswordTokensArePlainOrPbkdf2()
        {
            InitProtocol init = new InitProtocol { info = new DiskInformation() };
            init.info.diskinfo.serialNum = "ABC123";
            DtaSession session = new DtaSession(init);
            byte[] hash = null;

            init.no_hash_passwords = true;
            session.DtaHashPwd("abc", ref hash);
            Assert.Equal(new byte[] { 0xD0, 3, 0x61, 0x62, 0x63 }, hash);

            init.no_hash_passwords = false;
            session.DtaHashPwd("abc", ref hash);
            byte[] salt = Encoding.ASCII.GetBytes("ABC123".PadRight(19)).Concat(new byte[] { 8 }).ToArray();
            byte[] expected = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("abc"), salt, 75000, HashAlgorithmName.SHA512, 32);
            Assert.Equal(new byte[] { 0xD0, 32 }.Concat(expected), hash);
        }
    }
}
