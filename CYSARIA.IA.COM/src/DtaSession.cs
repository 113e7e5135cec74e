/*
 * Runs one secured session with a drive. start sends a StartSession method and stores the two
 * session numbers the drive returns. Every later command goes through sendCommand, which stamps
 * those numbers and the drive's base ComID on it, runs it through initProtocol, then checks the
 * reply's header lengths, list framing and method status. A password becomes a byte token, either
 * plain ASCII or a PBKDF2 hash salted with the drive's serial number. On Eprise drives the
 * password goes in a separate authenticate call after the session opens; otherwise it rides inside
 * StartSession. DeleteSession ends the session unless expectAbort was called.
 */
using System;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using System.Text;
using AspnetCore = Microsoft.AspNetCore;
using System.Linq;

namespace CYSARIA.IA.COM
{
    using CYSARIA.IA.COM.Constants;
    using CYSARIA.IA.COM.Data;
    using CYSARIA.IA.COM.Device;
    /// <summary>
    /// Holds the state of one session; call start before other commands, because until then
    /// sendCommand stamps the zero session numbers set in the constructor, and call DeleteSession
    /// last.
    /// </summary>
    public class DtaSession : OpalConstants
    {
        /// <summary>
        /// When true, DeleteSession sends nothing, since the drive is expected to end the session
        /// itself.
        /// </summary>
        private bool willAbort;
        /// <summary>
        /// TSN and HSN start at zero and are overwritten from the StartSession reply; sendCommand
        /// copies both onto every command.
        /// </summary>
        private UInt32 TSN;
        private UInt32 HSN;
        private Int32 bufferpos;
        private Int32 sessionauth;
        /// <summary>
        /// Supplies exec, the Eprise check, the hashing switch and the disk info (serial number,
        /// base ComID) that the rest of the class reads.
        /// </summary>
        public InitProtocol initProtocol;
        /// <summary>
        /// Chooses whether a challenge string is turned into a token by DtaHashPwd or added as a
        /// string; cleared only by dontHashPwd.
        /// </summary>
        private Boolean hashPwd = true;
        /// <summary>
        /// Passed to initProtocol.exec with every command; setProtocol is the only other writer.
        /// </summary>
        private UInt32 SecurityProtocol = 1;

        public DtaSession(InitProtocol initProtocol)
        {
            this.initProtocol = initProtocol;
            this.sessionauth = 0;
            this.bufferpos = 0;
            this.TSN = 0;
            this.HSN = 0;
            this.willAbort = false;
            this.hashPwd = true;
            this.SecurityProtocol = 1;
        }
        public Int32 start(OPAL_UID SP)
        {
            // No challenge and the HEXFF authority, so on a non-Eprise drive the StartSession
            // carries no password parameters.
            return this.start(SP, null, OPAL_UID.OPAL_UID_HEXFF);
        }
        public Int32 start(OPAL_UID SP, String HostChallenge, OPAL_UID SignAuthority)
        {
            // Builds a 9-byte token: one prefix byte, then the 8 UID bytes from the OPALUID row
            // indexed by the authority's byte value.
            Byte[] authorityUid = new byte[9];
            authorityUid[0] = 0xA8;
            for (Int32 i = 0; i < 8; i++)
            {
                authorityUid[i + 1] = OPALUID[(Byte)SignAuthority, i];
            }
            return this.start(SP, HostChallenge, authorityUid);
        }
        public Int32 start(OPAL_UID SP, String HostChallenge, Byte[] SignAuthority)
        {
            Int32 rc = 0;
            Byte[] Hash = null;
            DtaCommand cmd = new DtaCommand();
            DtaResponse reply = new DtaResponse();
            reply.header = cmd.header;

            cmd.reset(OPAL_UID.OPAL_SMUID_UID, OPAL_METHOD.STARTSESSION);
            cmd.addToken(OPAL_TOKEN.STARTLIST);
            // The fixed host session ID sent here; the HSN used later is read back from the reply
            // instead.
            cmd.addToken(105UL); // HostSessionID
            cmd.addToken(SP);
            cmd.addToken(OPAL_TINY_ATOM.UINT_01);
            // Non-Eprise drives take the password inside StartSession as named parameter 0 and the
            // signing authority as named parameter 3.
            if (HostChallenge != null && !this.initProtocol.isEprise())
            {
                cmd.addToken(OPAL_TOKEN.STARTNAME);
                cmd.addToken(OPAL_TINY_ATOM.UINT_00);
                if (this.hashPwd == true)
                {
                    Hash = null;
                    this.DtaHashPwd(HostChallenge, ref Hash);
                    cmd.addToken(Hash);
                }
                else
                {
                    cmd.addToken(HostChallenge);
                }
                cmd.addToken(OPAL_TOKEN.ENDNAME);
                cmd.addToken(OPAL_TOKEN.STARTNAME);
                cmd.addToken(OPAL_TINY_ATOM.UINT_03);
                cmd.addToken(SignAuthority);
                cmd.addToken(OPAL_TOKEN.ENDNAME);
            }
            // Eprise drives get a 60000 ms SessionTimeout here instead, and the password follows
            // in authenticate once the session is open.
            if (this.initProtocol.isEprise())
            {
                cmd.addToken(OPAL_TOKEN.STARTNAME);
                cmd.addToken("SessionTimeout");
                cmd.addToken(60000UL); // 1 minute
                cmd.addToken(OPAL_TOKEN.ENDNAME);
            }
            cmd.addToken(OPAL_TOKEN.ENDLIST); // STARTLIST
            cmd.complete(true);
            // HSN and TSN are still zero here (or left from an earlier start), so this command
            // carries whatever values the fields hold.
            rc = this.sendCommand(cmd, reply);
            if (rc != 0)
            {
                Console.WriteLine(String.Format("Session start failed rc = {0} , {1}", rc, this.methodStatus(rc)));
                return rc;
            }
            // The session numbers sit in reply tokens 4 and 5 and are byte-swapped with SWAP32
            // before they are stored.
            HSN = ReFormat.SWAP32(reply.getUint32(4));
            TSN = ReFormat.SWAP32(reply.getUint32(5));
            if (HostChallenge != null && this.initProtocol.isEprise())
            {
                // A refused authentication fails the start; the session numbers are already
                // stored, so the caller's DeleteSession ends the open session.
                return this.authenticate(SignAuthority, HostChallenge);
            }
            return 0;
        }

        public void DtaHashPwd(String password, ref Byte[] hash)
        {
            // Plain path: the password is cut to 32 characters and framed as 0xD0, length, ASCII
            // bytes; for example "abc" gives 5 bytes: 0xD0, 3, 'a', 'b', 'c'. Encoding.ASCII turns
            // non-ASCII characters into '?'.
            if (this.initProtocol.no_hash_passwords)
            {
                password = password.Length > 32 ? password.Substring(0, 32) : password;
                hash = new Byte[2 + password.Length];
                hash[0] = 0xD0;
                hash[1] = (Byte)password.Length;
                Byte[] tmp = Encoding.ASCII.GetBytes(password);
                Buffer.BlockCopy(tmp, 0, hash, 2, tmp.Length);
                Console.WriteLine("Exit DtaHashPwd");
                return;
            }

            // Salt is the serial number padded with spaces to 20 characters, with its last byte
            // then set to 8; e.g. serial "ABC123" gives bytes 0-5 from the text, 6-18 as 0x20 and
            // byte 19 as 8. A serial longer than 20 characters makes BlockCopy throw, because the
            // salt array holds only 20 bytes.
            String sernum = this.initProtocol.info.diskinfo.serialNum;
            sernum = sernum.PadRight(20, ' ');
            Byte[] salt = new Byte[20];
            Byte[] Bytestring = Encoding.ASCII.GetBytes(sernum);
            Buffer.BlockCopy(Bytestring, 0, salt, 0, Bytestring.Length);
            salt[salt.Length - 1] = 8;
            DtaHash512Password(ref hash, password, salt, 75000, 32);

        }
        /// <summary>
        /// Produces a 34-byte token: 0xD0, the length 32, then 32 bytes of PBKDF2 with HMAC-SHA512
        /// over 75000 iterations. An empty password leaves hash null.
        /// </summary>
        private void DtaHash512Password(ref Byte[] hash, String password, Byte[] salt, UInt32 iter = 75000, Int32 hashsize = 32)
        {
            if (hashsize > 253)
            {/*incorrect result but won't crash*/
                Console.WriteLine("Hashsize > 253 incorrect token generated");
            }
            hash = null;
            if (password.Length == 0)
            {
                return;
            }
            hashsize += 2;//2 bytes for tiny atom and length field
            hash = new Byte[hashsize];
            // Pre-fills the buffer with 0x20 bytes; the two header bytes and all 32 derived bytes
            // are then written over it, which covers every byte when hashsize is 32.
            hash = Enumerable.Repeat<Byte>(0x20, hashsize).ToArray();
            Int32 length = 32;
            var hashed_password = KeyDerivation.Pbkdf2(
                   password: password,
                   salt: salt,
                   prf: KeyDerivationPrf.HMACSHA512,
                   iterationCount: 75000,
                   numBytesRequested: length);
            hash[0] = 0xD0;
            hash[1] = (Byte)length;
            Array.Copy(hashed_password, 0, hash, 2, length);
        }
        /// <summary>
        /// Builds the same 34-byte token layout as DtaHash512Password, but derives the bytes with
        /// HMAC-SHA1.
        /// </summary>
        private void DtaHashPassword(ref Byte[] hash, String password, Byte[] salt, UInt32 iter = 75000, Int32 hashsize = 32)
        {
            if (hashsize > 253)
            {/*incorrect result but won't crash*/
                Console.WriteLine("Hashsize > 253 incorrect token generated");
            }
            hash = null;
            if (password.Length == 0)
            {
                return;
            }
            hashsize += 2;//2 bytes for tiny atom and length field
            hash = new Byte[hashsize];
            hash = Enumerable.Repeat<Byte>(0x20, hashsize).ToArray();
            Int32 length = 32;
            var hashed_password = KeyDerivation.Pbkdf2(
                   password: password,
                   salt: salt,
                   prf: KeyDerivationPrf.HMACSHA1,
                   iterationCount: 75000,
                   numBytesRequested: length);
            hash[0] = 0xD0;
            hash[1] = (Byte)length;
            Array.Copy(hashed_password, 0, hash, 2, length);
        }
        public Int32 sendCommand(DtaCommand cmd, DtaResponse response)
        {
            Int32 ret = 0;
            Int32 rc = 0;
            // Every command goes to the drive's OPAL 2.0 base ComID; no other ComID is used in
            // this class.
            UInt16 ComID_nextvalue = this.initProtocol.info.diskinfo.OPAL20_basecomID;
            cmd.setHSN(HSN);
            cmd.setTSN(TSN);
            cmd.setcomID(ComID_nextvalue);

            // A nonzero exec result is passed back unchanged, before any reply field is inspected.
            if ((rc = this.initProtocol.exec(cmd, response, this.SecurityProtocol)) != 0)
            {
                Console.WriteLine(String.Format("Command failed on exec : {0} ", rc));
                return rc;
            }
            // The reply must have nonzero ComPacket, Packet and SubPacket lengths; if any is zero,
            // 0x88 is returned without reading tokens.
            if (response.header.cp.length == 0 || response.header.pkt.length == 0 ||
                response.header.subpkt.length == 0)
            {
                Console.WriteLine("One or more header fields have 0 length");
                return 0x88;
            }
            // A reply that starts with ENDOFSESSION has no status list and counts as success.
            if (OPAL_TOKEN.ENDOFSESSION == response.tokenIs(0))
            {
                // device aborted the session
                return 0;
            }
            // The status list must be the last five tokens: STARTLIST, status, two more items,
            // ENDLIST. With 10 tokens, STARTLIST is token 5, the status is token 6 and ENDLIST is
            // token 9; otherwise 0x89 is returned.
            if (OPAL_TOKEN.ENDLIST != response.tokenIs(response.getTokenCount() - 1) ||
                OPAL_TOKEN.STARTLIST != response.tokenIs(response.getTokenCount() - 5))
            {
                Console.WriteLine("Method Status missing");
                return 0x89;
            }
            // The drive's method status becomes the return value, so callers see 0 only on
            // SUCCESS.
            ret = response.getUint8(response.getTokenCount() - 4);
            if (ret != 0)
            {
                Console.WriteLine(String.Format("method status code : {0} , {1}", ret, this.methodStatus(ret)));
            }
            return ret;
        }

        private Int32 authenticate(Byte[] Authority, String Challenge)
        {
            Console.Write("Entering DtaSession::authenticate");
            Byte[] Hash = null;
            // The reply gets a new header with its array fields allocated, because sendCommand
            // reads the reply's cp, pkt and subpkt lengths.
            OPALHeader hdr = default(OPALHeader);
            hdr.cp.extendedComID = new byte[4];
            hdr.subpkt.reserved0 = new byte[6];
            DtaResponse reply = new DtaResponse();
            reply.header = hdr;
            DtaCommand cmd = new DtaCommand();
            // Eprise drives use EAUTHENTICATE with a named "Challenge" parameter; other drives use
            // AUTHENTICATE with named parameter 0.
            cmd.reset(OPAL_UID.OPAL_THISSP_UID, this.initProtocol.isEprise() ? OPAL_METHOD.EAUTHENTICATE : OPAL_METHOD.AUTHENTICATE);
            cmd.addToken(OPAL_TOKEN.STARTLIST);
            cmd.addToken(Authority);
            // A null or empty challenge sends only the authority inside the list.
            if (Challenge != null && !Challenge.Equals(""))
            {
                cmd.addToken(OPAL_TOKEN.STARTNAME);
                if (this.initProtocol.isEprise())
                {
                    cmd.addToken("Challenge");
                }
                else
                {
                    cmd.addToken(OPAL_TINY_ATOM.UINT_00);
                }
                if (this.hashPwd == true)
                {
                    Hash = null;
                    this.DtaHashPwd(Challenge, ref Hash);
                    cmd.addToken(Hash);
                }
                else
                {
                    cmd.addToken(Challenge);
                }
                cmd.addToken(OPAL_TOKEN.ENDNAME);
            }
            cmd.addToken(OPAL_TOKEN.ENDLIST);
            cmd.complete(true);
            // Any nonzero result from sendCommand becomes 0x87, so the drive's own status code is
            // only logged.
            if (this.sendCommand(cmd, reply) != 0)
            {
                Console.WriteLine("Session Authenticate failed");
                return 0x87;
            }
            return 0;
        }

        /// <summary>
        /// Call before DeleteSession when a command is known to make the drive end the session.
        /// </summary>
        public void expectAbort()
        {
            this.willAbort = true;
        }
        public void dontHashPwd()
        {
            this.hashPwd = false;
        }
        private void setProtocol(UInt32 value)
        {
            this.SecurityProtocol = value;
        }
        /// <summary>
        /// Maps a status to its name for log lines. start also passes exec return codes here, so a
        /// value outside OPALSTATUSCODE prints "Unknown status code".
        /// </summary>
        private String methodStatus(Int32 status)
        {
            String str = "";
            switch ((OPALSTATUSCODE)status)
            {
                case OPALSTATUSCODE.SUCCESS:
                    {
                        str = "SUCCESS"; break;
                    }
                case OPALSTATUSCODE.NOT_AUTHORIZED:
                    {
                        str = "NOT_AUTHORIZED"; break;
                    }
                case OPALSTATUSCODE.SP_BUSY:
                    {
                        str = "SP_BUSY"; break;
                    }
                case OPALSTATUSCODE.SP_FAILED:
                    {
                        str = "SP_FAILED"; break;
                    }
                case OPALSTATUSCODE.SP_DISABLED:
                    {
                        str = "SP_DISABLED"; break;
                    }
                case OPALSTATUSCODE.SP_FROZEN:
                    {
                        str = "SP_FROZEN"; break;
                    }
                case OPALSTATUSCODE.NO_SESSIONS_AVAILABLE:
                    {
                        str = "NO_SESSIONS_AVAILABLE"; break;
                    }
                case OPALSTATUSCODE.UNIQUENESS_CONFLICT:
                    {
                        str = "UNIQUENESS_CONFLICT"; break;
                    }
                case OPALSTATUSCODE.INSUFFICIENT_SPACE:
                    {
                        str = "INSUFFICIENT_SPACE"; break;
                    }
                case OPALSTATUSCODE.INSUFFICIENT_ROWS:
                    {
                        str = "INSUFFICIENT_ROWS"; break;
                    }
                case OPALSTATUSCODE.INVALID_FUNCTION:
                    {
                        str = "INVALID_FUNCTION"; break;
                    }
                case OPALSTATUSCODE.INVALID_PARAMETER:
                    {
                        str = "INVALID_PARAMETER"; break;
                    }
                case OPALSTATUSCODE.INVALID_REFERENCE:
                    {
                        str = "INVALID_REFERENCE"; break;
                    }
                case OPALSTATUSCODE.TPER_MALFUNCTION:
                    {
                        str = "TPER_MALFUNCTION"; break;
                    }
                case OPALSTATUSCODE.TRANSACTION_FAILURE:
                    {
                        str = "TRANSACTION_FAILURE"; break;
                    }
                case OPALSTATUSCODE.RESPONSE_OVERFLOW:
                    {
                        str = "RESPONSE_OVERFLOW"; break;
                    }
                case OPALSTATUSCODE.AUTHORITY_LOCKED_OUT:
                    {
                        str = "AUTHORITY_LOCKED_OUT"; break;
                    }
                case OPALSTATUSCODE.FAIL:
                    {
                        str = "FAIL"; break;
                    }
                default:
                    {
                        str = "Unknown status code"; break;
                    }
            }
            return str;
        }
        /// <summary>
        /// Sends a bare ENDOFSESSION token, built by reset() with no invoking UID or method and
        /// completed with false, unless expectAbort was called. A failure is only logged, and HSN
        /// and TSN keep their values.
        /// </summary>
        public void DeleteSession()
        {

            if (!this.willAbort)
            {
                DtaCommand cmd = new DtaCommand();
                DtaResponse reply = new DtaResponse();
                reply.header = cmd.header;
                if (cmd == null)
                {
                    Console.WriteLine("Unable to create command object ");
                    return;
                }
                cmd.reset();
                cmd.addToken(OPAL_TOKEN.ENDOFSESSION);
                cmd.complete(false);
                if (this.sendCommand(cmd, reply) != 0)
                {
                    Console.WriteLine("EndSession Failed");
                }
            }
        }

    }

}
