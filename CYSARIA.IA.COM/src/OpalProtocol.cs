/*
 * Manages Opal self-encrypting drives by building token-encoded method calls with DtaCommand,
 * sending them through a DtaSession opened on the Admin SP or Locking SP, and reading results from
 * DtaResponse. Each public operation opens its own session with the authority it needs and sends
 * one or more Get, Set, Activate, GenKey or Revert calls. It then deletes the session and returns
 * an int status, where 0 means success. The shared response field holds the last reply, so
 * getDefaultPassword must run immediately before any code that reads the MSID from it.
 * properties() should run first, because loadPBA sizes its chunks from the limits it stores.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CYSARIA.IA.COM
{
    /// <summary>
    /// Exposes one method per drive operation on the device given at construction, and inherits
    /// OpalConstants so MAX_BUFFER_LENGTH and the OPALUID row table are in scope. Methods are not
    /// reentrant, because they all share the session and response fields.
    /// </summary>
    public class OpalProtocol:Constants.OpalConstants
    {
        /// <summary>
        /// Device handle passed to every new DtaSession; it also supplies deviceName for messages
        /// and the diskinfo that properties() marks.
        /// </summary>
        private InitProtocol initProtocol;
        /// <summary>
        /// Replaced by a fresh DtaSession at the start of each operation. The private helpers
        /// getTable and setTable send through whichever session is current, so they must only run
        /// after the caller has started it.
        /// </summary>
        DtaSession session;
        /// <summary>
        /// Last reply from getTable, setTable or an operation's own command. Callers read values
        /// from it after the helper returns: for example, token 4 holds the MSID string after
        /// getDefaultPassword. No other command may run in between.
        /// </summary>
        DtaResponse response;
        /// <summary>
        /// Set by properties() from the drive's MaxComPacketSize and MaxIndTokenSize replies; both
        /// stay 0 until then, and loadPBA derives its chunk size from them.
        /// </summary>
        public int tperMaxPacket, tperMaxToken;
        /// <summary>
        /// Report text rebuilt by listLockingRanges, with one \r-separated entry per range.
        /// </summary>
        public string printLockingRange = "";
        /// <summary>
        /// Progress text appended by loadPBA after each chunk and cleared at the start of each
        /// upload.
        /// </summary>
        public string printLoadPercentage = "";
        /// <summary>
        /// Whole-number percentage of the image sent so far, reset to 0 at the start of loadPBA.
        /// </summary>
        public float uploadPercentage = 0;
        public string printProperties = "";
     
        /// <summary>
        /// Stores the device handle only; no session is opened until an operation runs.
        /// </summary>
        public OpalProtocol(InitProtocol initProtocol)
        {
            this.initProtocol = initProtocol;
           
        }

        /// <summary>
        /// Exchanges communication properties with the drive through the session manager UID and
        /// proposes host limits of 2048, 2028, 1992 and 1. It then parses the drive's own
        /// MaxComPacketSize and MaxIndTokenSize into tperMaxPacket and tperMaxToken, and returns
        /// the send error or 0.
        /// </summary>
        public int properties()
        {            
            int errCode = 0;
            // The session is never started here; the Properties command is sent on it directly.
            this.session = new DtaSession(this.initProtocol);
            DtaCommand cmd = new DtaCommand(Data.OPAL_UID.OPAL_SMUID_UID, Data.OPAL_METHOD.PROPERTIES);
            DtaResponse resp = new DtaResponse();
            // The response shares the command's header object, as in every other call in this
            // class.
            resp.header = cmd.header;

            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            // Host properties are sent as a named group: HOSTPROPERTIES is the name, and the list
            // that follows holds the name/value pairs.
            cmd.addToken(Data.OPAL_TOKEN.HOSTPROPERTIES);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            // Each property is a STARTNAME, name string, value, ENDNAME group.
            cmd.addToken("MaxComPacketSize");
            cmd.addToken(2048UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken("MaxPacketSize");
            cmd.addToken(2028UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken("MaxIndTokenSize");
            cmd.addToken(1992UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken("MaxPackets");
            cmd.addToken(1UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken("MaxSubpackets");
            cmd.addToken(1UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken("MaxMethods");
            cmd.addToken(1UL);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            // On failure the error code is returned, and tperMaxPacket and tperMaxToken keep their
            // previous values.
            errCode = this.session.sendCommand(cmd, resp);
            if (errCode != 0)
            {
                Console.WriteLine("Entering ATAProtocol::properties() Fail");
                return errCode;
            }
            else
            {
                // Records on the device info that properties have been exchanged.
                this.initProtocol.info.diskinfo.Properties = 1;
                Console.WriteLine("Leaving DtaDevOpal::properties()");                

                // Walks the reply looking for STARTNAME groups whose first token is a byte-string
                // name; the value sits two tokens after STARTNAME. For example, STARTNAME,
                // "MaxComPacketSize", 65536, ENDNAME sets tperMaxPacket to 65536.
                int tokenCount = resp.getTokenCount();
                for (int i = 0; i < tokenCount; i++)
                {
                    if (Data.OPAL_TOKEN.STARTNAME == resp.tokenIs(i))
                    {
                        // A STARTNAME followed by anything other than a byte string ends the scan,
                        // so no later properties are read.
                        if (Data.OPAL_TOKEN.DTA_TOKENID_BYTESTRING != resp.tokenIs(i + 1)) { break; }
                        if (string.Compare("MaxComPacketSize", resp.getString(i + 1),
                            StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            this.tperMaxPacket = (int)resp.getUint32(i + 2);
                        }
                        else if (string.Compare("MaxIndTokenSize", resp.getString(i + 1),
                 StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            this.tperMaxToken = (int)resp.getUint32(i + 2);

                            // Scanning stops once MaxIndTokenSize is found, so MaxComPacketSize is
                            // captured only if it comes before it in the reply.
                            break;
                        }
                        // Moves i onto the value token; the loop increment then lands on ENDNAME,
                        // which is not a STARTNAME and is passed over.
                        i += 2;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Brings a factory-state drive into use with one password. That password becomes the SID
        /// password, authenticates the SID session that activates the Locking SP, and is then used
        /// for the Admin1 sessions of the remaining steps. The method stops at the first failing
        /// step and returns its code, leaving earlier steps in effect.
        /// </summary>
        public int initialSetup(string password)
        {
            int errCode = 0;
            //Take ownership of the device
            errCode = this.takeOwnership(password);
            if (errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to take ownership");
                return errCode;
            }
            //Activate the locking SP
            errCode = this.activateLockingSP(password);
            if(errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to activate LockingSP");
                return errCode;
            }
            //Configure the Global Locking range so it can be read/written
            errCode = this.configureLockingRange(0, 0, password);
            if(errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to configure global locking range");
                return errCode;
            }
            //Turn off locking of the Global Locking range
            errCode = this.setLockingRange(0, 1, password);
            if(errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to set global locking range RW");
                return errCode;
            }
            //Turn on the MBRDone flag
            errCode = this.setMBRDone(true, password);
            if(errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to Enable MBR shadow");
                return errCode;
            }
            //Enable MBR shadowing
            errCode = this.setMBREnable(true, password);
            if (errCode != 0)
            {
                Console.WriteLine("Initial setup failed - unable to Enable MBR shadow");
                return errCode;
            }

            Console.WriteLine("Initial setup of TPer complete on " + this.initProtocol.deviceName);

            return 0;
        }

        /// <summary>
        /// Reads the MSID from the drive, uses it to authenticate as SID, and then replaces the SID
        /// password with the new one. The MSID is taken from the shared response that
        /// getDefaultPassword leaves behind.
        /// </summary>
        public int takeOwnership(string newpassword)
        {     
            int rv = 0;
            //read MSID from device
            rv = this.getDefaultPassword();
            if (rv != 0)
            {
                Console.WriteLine("Unable to read MSID password");
                return rv;
            }
            //set new SID password
            string msid = response.getString(4);
            
            // hasholdpwd false sends the MSID to session start exactly as read; hashnewpwd true
            // hashes the new password before it is stored.
            rv = this.setSIDPassword(msid, newpassword, false, true);
            if (rv != 0)
            {
                Console.WriteLine("takeOwnership failed");
                return rv;
            }

            Console.WriteLine("takeOwnership complete");
            return 0;
        }

        //Retrieve device MSID
        public int getDefaultPassword()
        {
            
            // Starts a session on the Admin SP with no authority or password, then reads column 3
            // of the object whose UID is row 25 of OPALUID. The value is left in response rather
            // than returned, and callers read it with response.getString(4). The session is
            // deleted on both the failure and success paths.
            int errCode = 0;

            this.session = new DtaSession(this.initProtocol);

            //lookup MSID
            errCode = this.session.start(Data.OPAL_UID.OPAL_ADMINSP_UID);
            if (errCode != 0)
            {
                Console.WriteLine("Unable to start Unauthenticated session ");
                return errCode;
            }
            // Invoking UIDs are 9 bytes: a 0xa8 prefix followed by one 8-byte row of OPALUID. The
            // same pattern builds every table UID in this class.
            byte[] table = new byte[9];
            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_C_PIN_MSID, i];
            }

            // The start and end column are both 3, so a single column is returned.
            errCode = this.getTable(table, 3, 3);
            if (errCode != 0)
            {
                session.DeleteSession();
                return errCode;
            }
            // The session is deleted on success too, but response keeps the reply for the caller.
            session.DeleteSession();
            return 0;
        }

        /// <summary>
        /// Sends a Get on the object named by table for columns startcol through endcol, using the
        /// current session. It replaces the response field with a new DtaResponse and leaves the
        /// reply there for the caller to index. Returns the send error or 0, and never deletes the
        /// session, which remains the caller's job.
        /// </summary>
        private int getTable(byte[] table, int startcol, int endcol)
        {
            int errCode = 0;
            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            // reset names the authority table UID, but changeInvokingUid then replaces it with
            // table, so the request goes to the object the caller built.
            cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.GET);
            cmd.changeInvokingUid(table);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            // The column bounds go in as two named values: STARTCOLUMN names the start column and
            // ENDCOLUMN names the end column.
            cmd.addToken(Data.OPAL_TOKEN.STARTCOLUMN);
            cmd.addToken((ulong)startcol);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDCOLUMN);
            cmd.addToken((ulong)endcol);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("Command failed on send ");
                return errCode;
            }
            return 0;
        }

        /// <summary>
        /// Authenticates to the Admin SP as SID with oldpassword, then writes newpassword into the
        /// PIN column of the object whose UID is row 26 of OPALUID. hasholdpwd decides whether the
        /// session is told not to hash oldpassword; hashnewpwd decides whether the new value is hashed
        /// or sent as a raw byte string.
        /// </summary>
        public int setSIDPassword(string oldpassword, string newpassword,
                                  bool hasholdpwd = false, bool hashnewpwd = false)
        {
            int errCode = 0;
            byte[] hashPwd = null;
            byte[] table = null;

            this.session = new DtaSession(this.initProtocol);
            
            if(!hasholdpwd)
            {
                // Called when hasholdpwd is false, so the session is told not to hash oldpassword
                // before authenticating.
                this.session.dontHashPwd();
            }
            
            errCode = this.session.start(Data.OPAL_UID.OPAL_ADMINSP_UID, oldpassword, Data.OPAL_UID.OPAL_SID_UID);
            if(errCode != 0)
            {
                this.session.DeleteSession();
                return errCode;
            }

            // The target UID is row 26 of OPALUID, with the same prefix as every table UID here.
            table = new byte[9];
            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_C_PIN_SID, i];
            }

            if(hashnewpwd)
                this.session.DtaHashPwd(newpassword, ref hashPwd);
            else
            {
                // Builds the byte string by hand: 0xd0, a one-byte length, then the ASCII bytes.
                // For "abc" this gives d0 03 61 62 63.
                hashPwd = new byte[newpassword.Length + 2];
                hashPwd[0] = 0xd0;
                hashPwd[1] = (byte)newpassword.Length;
                byte[] tmp_byte = Encoding.ASCII.GetBytes(newpassword);
                System.Buffer.BlockCopy(tmp_byte, 0, hashPwd, 2, tmp_byte.Length);
            }

            // setTable sends on the session started above and fills response.
            errCode = this.setTable(table, Data.OPAL_TOKEN.PIN, hashPwd);
            if(errCode !=0)
            {
                Console.WriteLine("Unable to set new SID password");
                this.session.DeleteSession();
                return errCode;
            }
            this.session.DeleteSession();
            return 0;
        }

        /// <summary>
        /// Sends a Set on the object named by table that writes one column: name is the column
        /// token, and value is appended as bytes that are already encoded. Uses the current session
        /// and replaces response; the caller deletes the session.
        /// </summary>
        private int setTable(byte[] table, Data.OPAL_TOKEN name, byte[] value)
        {
            int errCode = 0;
            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.SET);
            cmd.changeInvokingUid(table);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            // The values list is wrapped in a name group keyed by VALUES.
            cmd.addToken(Data.OPAL_TOKEN.VALUES);          // VALUES
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(name);
            cmd.addToken(value);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("Set Failed");
                return errCode;
            }
            return 0;
        }

        /// <summary>
        /// Writes a single token value such as OPAL_TRUE by casting the enum to one byte and
        /// passing it as the pre-encoded value. The enum value must therefore be that token's byte.
        /// </summary>
        private int setTable(byte[] table, Data.OPAL_TOKEN name, Data.OPAL_TOKEN value)
        {
            byte[] valueBytes = new byte[] { (byte)value };
            return this.setTable(table, name, valueBytes);
        }
        
        /// <summary>
        /// Authenticates as SID on the Admin SP and reads the lifecycle column of the object at row
        /// 3 of OPALUID. It requires reply tokens 3 and 4 to be 0x06 and 0x08, which the message
        /// calls Manufactured-Inactive, and only then calls Activate on the Locking SP. Returns 133
        /// when that check fails.
        /// </summary>
        public int activateLockingSP(string password)
        {
            int errCode = 0;
            byte[] table = new byte[9];
            table[0] = 0xa8;

            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGSP_UID, i];
            }

            // cmd and response are created before the session, but getTable replaces response, so
            // the Activate reply lands in getTable's object.
            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            this.session = new DtaSession(this.initProtocol);
            errCode = this.session.start(Data.OPAL_UID.OPAL_ADMINSP_UID, password, Data.OPAL_UID.OPAL_SID_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed !!");
                this.session.DeleteSession();
                return errCode;
            }

            // Reads only the LIFECYCLE column; the token's enum value serves as the column number.
            errCode = this.getTable(table, (int)Data.OPAL_TOKEN.LIFECYCLE, (int)Data.OPAL_TOKEN.LIFECYCLE);
            if (errCode != 0)
            {
                Console.WriteLine("Unable to determine LockingSP Lifecycle state");
                this.session.DeleteSession();
                return errCode;
            }
            // If either token holds any other value, the method returns 133, so Activate is sent
            // only after the check passes.
            if (response.getUint8(3) != (byte)Data.OPAL_TOKEN.LIFECYCLE
                || response.getUint8(4) != 0x08)
            {
                Console.WriteLine("Locking SP lifecycle is not Manufactured-Inactive");
                this.session.DeleteSession();
                return 133;
            }

            // Activate takes an empty parameter list and is addressed directly to the Locking SP
            // UID.
            cmd.reset(Data.OPAL_UID.OPAL_LOCKINGSP_UID, Data.OPAL_METHOD.ACTIVATE);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);
            cmd.complete(true);
            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("Locking SP Activate sendCommand Failed!!");
                this.session.DeleteSession();
                return errCode;
            }

            Console.WriteLine("Locking SP Activate Complete ");
            this.session.DeleteSession();

            return 0;
        }
        
        /// <summary>
        /// Sets ReadLockEnabled and WriteLockEnabled on a locking range from the two low bits of
        /// enabled: bit 0 is read and bit 1 is write. Authenticates as Admin1 on the Locking SP and
        /// prints the resulting state. enabled 3 enables both, 0 disables both, and higher bits are
        /// ignored.
        /// </summary>
        public int configureLockingRange(int lockingrange, int enabled, string password)
        {
            int errCode = 0;
            byte[] table = new byte[9];
            DtaCommand cmd;
            string stateText;
            string readText = "";
            string separator;
            string writeText;

            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGRANGE_GLOBAL, i];
            }
            // Range 0 uses the OPALUID row as it is. Any other range patches byte 6 and puts the
            // range number in byte 8, so range 2 gives table[6] = 0x03 and table[8] = 2.
            if (lockingrange != 0)
            {
                table[6] = 0x03;  // CELLBLOCK_BYTESTRING
                table[8] = (byte)lockingrange;
            }

            this.session = new DtaSession(this.initProtocol);
            // The range is changed with Admin1 authority on the Locking SP.
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed ");
                this.session.DeleteSession();
                return errCode;
            }

            cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.SET);
            cmd.changeInvokingUid(table);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.VALUES);          // VALUES
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.READLOCKENABLED);
            // Bit 0 of enabled: values 1 or 3 write OPAL_TRUE here, and 0 or 2 write OPAL_FALSE.
            cmd.addToken((enabled&1)>0?Data.OPAL_TOKEN.OPAL_TRUE: Data.OPAL_TOKEN.OPAL_FALSE);//read locking enable
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.WRITELOCKENABLED);
            // Bit 1 of enabled: values 2 or 3 enable write locking.
            cmd.addToken((enabled & 2) > 0 ? Data.OPAL_TOKEN.OPAL_TRUE : Data.OPAL_TOKEN.OPAL_FALSE);//write locking enable
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("configureLockingRange Failed");
                this.session.DeleteSession();
                return errCode;
            }
            this.session.DeleteSession();
            // Builds the message: enabled 3 prints "enabled ReadLocking , WriteLocking", while
            // enabled 2 prints "enabled" followed only by "WriteLocking".
            stateText = (enabled==0) ? "disabled" : "enabled";
            readText = ((enabled & 1) > 0) ? "ReadLocking" : "";
            separator = (3 == enabled) ? "," : "";
            writeText = ((enabled & 2) > 0) ? "WriteLocking" : "";

            Console.WriteLine(string.Format("LockingRange = {0}  {1} {2} {3} {4}", lockingrange, stateText, readText, separator, writeText));

            return 0;
        }
        /// <summary>
        /// Writes ReadLocked, and for states other than 4 and 5 also WriteLocked, on one range
        /// using Admin1 on the Locking SP. State 1 unlocks both (RW), 2 write-locks only (RO) and 3
        /// locks both (LK). Any other state returns 131 before a session is opened.
        /// </summary>
        public int setLockingRange(int lockingrange, int lockingstate, string Admin1Password)
        {
            int errCode = 0;
            bool lockonreset = false;
            Data.OPAL_TOKEN rdlocked = Data.OPAL_TOKEN.OPAL_FALSE;
            Data.OPAL_TOKEN wrlocked = Data.OPAL_TOKEN.OPAL_FALSE;
            string stateText = "";

            switch (lockingstate)
            {
                case 1:
                    rdlocked = wrlocked = Data.OPAL_TOKEN.OPAL_FALSE;
                    stateText = "RW";
                    break;
                // States 5 and 4 only set lockonreset: both locked tokens stay OPAL_FALSE and
                // stateText stays empty, so the command writes ReadLocked false and leaves out
                // WriteLocked.
                case 5:
                    lockonreset = true;
                    break;
                case 2:
                    rdlocked = Data.OPAL_TOKEN.OPAL_FALSE;
                    wrlocked = Data.OPAL_TOKEN.OPAL_TRUE;
                    stateText = "RO";
                    break;
                case 4:
                    lockonreset = true;
                    break;
                case 3:
                    rdlocked = wrlocked = Data.OPAL_TOKEN.OPAL_TRUE;
                    stateText = "LK";
                    break;
                default:
                    Console.WriteLine("Invalid locking state for setLockingRange");
                    return 131;
            }
            byte[] table = new byte[9];
            DtaCommand cmd;
            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGRANGE_GLOBAL, i];
            }
            // Uses the same range UID patch as configureLockingRange.
            if (lockingrange != 0)
            {
                table[6] = 0x03;  // CELLBLOCK_BYTESTRING
                table[8] = (byte)lockingrange;
            }
            this.session = new DtaSession(this.initProtocol);
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, Admin1Password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed !! ");
                this.session.DeleteSession();
                return errCode;
            }
            cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.SET);
            cmd.changeInvokingUid(table);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.VALUES);          // VALUES
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.READLOCKED);
            cmd.addToken(rdlocked);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            // With lockonreset set, the WriteLocked pair is left out and only ReadLocked is
            // written.
            if (!lockonreset)
            {
                cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
                cmd.addToken(Data.OPAL_TOKEN.WRITELOCKED);
                cmd.addToken(wrlocked);
                cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            }
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("setLockingRange Failed ");
                this.session.DeleteSession();
                return errCode;
            }
            this.session.DeleteSession();

            Console.WriteLine(string.Format("LockingRange {0}  set to  {1} ", lockingrange, stateText));

            return 0;
        }

        /// <summary>
        /// Writes MBRDone as true or false in the MBR control object through setLockingSPvalue,
        /// which opens and closes its own Admin1 session.
        /// </summary>
        public int setMBRDone(bool mbrstate, string Admin1Password)
        {
            int errCode = 0;

            if (mbrstate)
            {
                errCode = this.setLockingSPvalue(Data.OPAL_UID.OPAL_MBRCONTROL, Data.OPAL_TOKEN.MBRDONE,
                                                 Data.OPAL_TOKEN.OPAL_TRUE, Admin1Password, null);
                if (errCode != 0)
                {
                    Console.WriteLine("Unable to set setMBRDone on");
                    return errCode;
                }

                Console.WriteLine("MBRDone set on");

            }
            else
            {
                errCode = this.setLockingSPvalue(Data.OPAL_UID.OPAL_MBRCONTROL, Data.OPAL_TOKEN.MBRDONE
                                                , Data.OPAL_TOKEN.OPAL_FALSE, Admin1Password, null);
                if (errCode != 0)
                {
                    Console.WriteLine("Unable to set setMBRDone off");
                    return errCode;
                }

                Console.WriteLine("MBRDone set off ");

            }
            return 0;
        }

        /// <summary>
        /// Always writes MBRDone true first, even when mbrstate is false, then writes the MBREnable
        /// column with mbrstate. Each write uses a separate Admin1
        /// session, and a failure in the first write stops before MBREnable is touched.
        /// </summary>
        public int setMBREnable(bool mbrstate, string Admin1Password)
        {
            int errCode = 0;

            //as we want MBR to shadow locking range 0, we need to ensure MBRDone=on

            //turn on MBR shadowing
            //if app hasnt set mbrdone, then do it
            errCode = this.setMBRDone(true, Admin1Password);
            if (errCode != 0)
            {
                Console.WriteLine("unable to set MBRDone");
                return errCode;
            }
            if (mbrstate)
            {
                errCode = this.setLockingSPvalue(Data.OPAL_UID.OPAL_MBRCONTROL,
                    Data.OPAL_TOKEN.MBRENABLE, Data.OPAL_TOKEN.OPAL_TRUE, Admin1Password, null);
                if (errCode != 0)
                {
                    Console.WriteLine("Unable to set setMBREnable on");
                    return errCode;
                }
                Console.WriteLine("MBREnable set on");
            }
            else
            {
                errCode = this.setLockingSPvalue(Data.OPAL_UID.OPAL_MBRCONTROL,
                    Data.OPAL_TOKEN.MBRENABLE, Data.OPAL_TOKEN.OPAL_FALSE, Admin1Password, null);
                if (errCode != 0)
                {
                    Console.WriteLine("Unable to set setMBREnable off");
                    return errCode;
                }

                Console.WriteLine("MBREnable set off");

            }
            return 0;
        }
        /// <summary>
        /// Opens an Admin1 session on the Locking SP with newpassword, writes one token value to
        /// one column of the object whose UID is the OPALUID row indexed by table_uid, and deletes
        /// the session. msg, when not null, is printed after success.
        /// </summary>
        private int setLockingSPvalue(Data.OPAL_UID table_uid, Data.OPAL_TOKEN name, Data.OPAL_TOKEN value, string newpassword, string msg)
        {
            int errCode = 0;
            byte[] table = new byte[9];

            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                // The row index comes straight from the enum, so OPAL_MBRCONTROL selects the
                // OPALUID row matching that enum value.
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)table_uid, i];
            }
            this.session = new DtaSession(initProtocol);
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, newpassword, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed !");
                this.session.DeleteSession();
                return errCode;
            }
            errCode = this.setTable(table, name, value);
            if (errCode != 0)
            {
                Console.WriteLine("Unable to update table");
                this.session.DeleteSession();
                return errCode;
            }
            this.session.DeleteSession();

            if (msg != null)
            {
                Console.WriteLine(msg);
            }
            return 0;
        }

        /// <summary>
        /// Passes 0x03 so both the read and write lock-enable bits are set; the range's actual lock
        /// state is then changed with setLockingRange.
        /// </summary>
        public int enableLockingRange(int lockingrange, string password)
        {
            Console.WriteLine(string.Format("Enabling Locking Range : {0}", lockingrange));

            return configureLockingRange(lockingrange, 0x03, password);
        }

        /// <summary>
        /// Writes a file into the shadow MBR area in chunks over one Admin1 session; each chunk is
        /// a Set on the MBR object at offset curLength. It requires properties() to have run,
        /// because the chunk size comes from tperMaxPacket and tperMaxToken. Progress goes to
        /// uploadPercentage, printLoadPercentage and the console, and the method returns 1 on any
        /// exception.
        /// </summary>
        public int loadPBA(string password, string filename)
        {
            int errCode = 0;
            int length = 0;            
            
            // The progress fields are cleared before the session starts, so a failed start leaves
            // them empty.
            uploadPercentage = 0;
            printLoadPercentage= "";
            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            this.session = new DtaSession(this.initProtocol);

            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID,
                password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if(errCode !=0)
            {
                Console.WriteLine("sessionStart Failed !! ");
                this.session.DeleteSession();
                return errCode;
            }
            // Max amount to copy is the min of MAX_BUFFER_LENGTH and the TPER's max com packet size.
            length = (MAX_BUFFER_LENGTH > tperMaxPacket) ? tperMaxPacket : MAX_BUFFER_LENGTH;
            // Caps the chunk at four below the token limit. For example, tperMaxPacket 2048 (below
            // MAX_BUFFER_LENGTH) and tperMaxToken 1992 give 2048, then 1988.
            if (length > (tperMaxToken - 4))
            {
                length = (tperMaxToken - 4);
            }

            // Make sure we have room for our header (can't send comPacketSize of actual buffer size)
            length = length - Marshal.SizeOf(typeof(Data.OPALHeader)) - 50;
            // curLength is the file offset already sent; fileLength is the file's total length.
            int curLength=0, fileLength=0;
            try
            {
                using (System.IO.FileStream f = new System.IO.FileStream(filename,
                System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // The whole file is buffered; each chunk is read into the buffer at its own
                    // offset and then copied out into an array sized to the chunk.
                    byte[] buffer = new byte[f.Length];//readall!
                    fileLength = (int)f.Length;                    
                    while (fileLength > 0 )
                    {
                        //Read 
                        if (fileLength == curLength)
                        {
                            break;
                        }
                        // The final chunk shrinks to what remains: a 5000-byte file with length
                        // 1900 sends 1900, 1900 and 1200 bytes, and the loop ends when curLength
                        // reaches 5000.
                        if ((fileLength - curLength)<length)
                        {
                            length = fileLength - curLength;
                        }
                        byte[] chunk = new byte[length];

                        // A read that returns zero bytes leaves the loop and continues to the
                        // normal completion path.
                        if (f.Read(buffer, curLength, length)==0)
                        { break; }

                        System.Buffer.BlockCopy(buffer, curLength, chunk, 0, length);

                        // The same DtaCommand is reset and rebuilt for each chunk.
                        cmd.reset(Data.OPAL_UID.OPAL_MBR, Data.OPAL_METHOD.SET);
                        cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
                        cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
                        // The offset is given under the name WHERE and the data under VALUES.
                        cmd.addToken(Data.OPAL_TOKEN.WHERE);
                        cmd.addToken((ulong)curLength);
                        cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME

                        cmd.addToken(Data.OPAL_TOKEN.STARTNAME);
                        cmd.addToken(Data.OPAL_TOKEN.VALUES);

                        // The data is preceded by a hand-built header: 0xe2, then the length as
                        // three big-endian bytes. A length of 1900 gives e2 00 07 6c.
                        byte[] lenByte = new byte[4];
                        lenByte[0] = 0xe2;//length:0xE2
                        lenByte[1] = (byte)((length >> 16) & 0xff);
                        lenByte[2] = (byte)((length >> 8) & 0xff);
                        lenByte[3] = (byte)(length & 0xff);

                        cmd.addToken(lenByte);
                        cmd.addToken(chunk);
                        cmd.addToken(Data.OPAL_TOKEN.ENDNAME);
                        // Close the set method
                        cmd.addToken(Data.OPAL_TOKEN.ENDLIST);

                        cmd.complete(true);
                        // A failed chunk deletes the session and returns the error; earlier chunks
                        // are not resent or undone.
                        errCode = this.session.sendCommand(cmd, response);
                        if (errCode != 0)
                        {
                            Console.WriteLine("sendCommand Failed !!");
                            this.session.DeleteSession();
                            return errCode;
                        }
                        curLength += length;

                        // Integer percentage of bytes sent: after 1900 of 5000 bytes it is 38.
                        uploadPercentage = (int)(((float)curLength / (float)fileLength) * 100);
                        printLoadPercentage = printLoadPercentage + "\r" + curLength  + 
                            " of " + fileLength +" "+ (int)((float)curLength / (float)fileLength * 100) + "% "+",  blk=" + length;
                        Console.WriteLine(curLength + " of " + fileLength + " " + (int)((float)curLength / (float)fileLength * 100) + "% " + ",  blk=" + length);
                    }
                }
            }
            catch(System.IO.FileNotFoundException ex)
            {
                Console.WriteLine("File Not Found Exception = " + ex.Message);
                this.session.DeleteSession();
                return 1;
                
            }            
            catch (Exception e)
            {
                Console.WriteLine(" Exception = " + e.Message);
                this.session.DeleteSession();
                return 1;
            }
            
            // The session is deleted only after the whole file is sent, so every chunk shares one
            // authentication.
            Console.WriteLine();
            this.session.DeleteSession();
            Console.WriteLine("PBA image = " + filename + ", written to " + this.initProtocol.deviceName + " ");
            printLoadPercentage = printLoadPercentage + "\r\rPBA image = " + filename + ", written to " + this.initProtocol.deviceName;
            
            return 0;
        }

        /// <summary>
        /// Changes the password of a Locking SP user or admin. It authenticates as Admin1 with
        /// password, builds the target's UID with getAuth4User, hashes newpassword and writes it
        /// under the PIN column, all in one session.
        /// </summary>
        public int setPassword(string password, string userid, string newpassword)
        {
            
            int errCode = 0;
            byte[] userData = null;
            byte[] hashPwd = null;

            this.session = new DtaSession(this.initProtocol);
            
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if(errCode != 0)
            {
                Console.WriteLine("Session Start Failed !!");
                session.DeleteSession();
                return errCode;
            }
            // 10 selects the UID form with 0x0b in byte 4; 0 would select 0x09.
            errCode = this.getAuth4User(userid, 10, ref userData);
            if(errCode != 0)
            {
                Console.WriteLine("Unable to find user " + userid + "  in Authority Table");
                session.DeleteSession();
                return errCode;

            }

            // Unlike setSIDPassword, this method always hashes the new password.
            this.session.DtaHashPwd(newpassword, ref hashPwd);

            errCode = this.setTable(userData, Data.OPAL_TOKEN.PIN, hashPwd);
            if(errCode != 0)
            {
                Console.WriteLine("Unable to set user  " + userid + "  new password");
                session.DeleteSession();
                return errCode;

            }
            Console.WriteLine(userid + " password changed");
            session.DeleteSession();
            return 0;
        }

        /// <summary>
        /// Builds a 9-byte UID into userData: 0xa8, three zero bytes, byte 4 from uidorcpin (0
        /// gives 0x09, 10 gives 0x0b), then bytes 5 to 8 from userid. Any other uidorcpin value, or a
        /// userid that is neither a user nor an admin, returns 131.
        /// </summary>
        private int getAuth4User(string userid, int uidorcpin, ref byte[] userData)
        {            
            userData = new byte[9];
            
            // Start building the table.
            userData[0] = 0xa8;
            userData[1] = 0x00;
            userData[2] = 0x00;
            userData[3] = 0x00;
            if(uidorcpin != 0 && 10 != uidorcpin)
            {
                Console.WriteLine(string.Format("Invalid Userid data requested : {0}", uidorcpin));
                return 131;
            }
            if(uidorcpin == 0)
            {
                userData[4] = 0x09;
            }
            else
            {
                userData[4] = 0x0b;
            }
            // The upper-cased prefix is compared with "USER" and then with "ADMIN", and the single
            // digit after it becomes byte 8. "User1" gives bytes 00 03 00 01, and "Admin1" gives
            // 00 01 00 01.
            if(userid.Substring(0,4).ToUpper().CompareTo("USER") >=0)  //User ID
            {
                userData[5] = 0;
                userData[6] = 0x03;
                userData[7] = 0;
                userData[8] = (byte)(int.Parse(userid.Substring(4, 1)) & 0xFF);
            }  
            else if(userid.Substring(0,5).ToUpper().CompareTo("ADMIN") >= 0) //admin ID
            {
                userData[5] = 0;
                userData[6] = 0x01;
                userData[7] = 0;
                userData[8] = (byte)(int.Parse(userid.Substring(5, 1)) & 0xFF);
            }
            else
            {
                Console.WriteLine("Invalid Userid");               
                userData = null;
                return 131;
            }

            return 0;
        }
                      
        /// <summary>
        /// Reads the number of ranges from the object at row 23 of OPALUID, then reads the
        /// RANGESTART through WRITELOCKED columns of each range. It appends one report entry per
        /// range to printLockingRange.
        /// </summary>
        public int listLockingRanges(string password, int rangeid)
        {
           
            int errCode = 0;
            byte[] table = new byte[9];
            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGRANGE_GLOBAL, i];
            }

            this.session = new DtaSession(initProtocol);   
            
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed !!");
                this.session.DeleteSession();
                return errCode;
            }

            byte[] tableLR = new byte[9];
            tableLR[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                tableLR[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKING_INFO, i];
            }
            errCode = this.getTable(tableLR, (int)Data.OPAL_TOKEN.MAXRANGES, (int)Data.OPAL_TOKEN.MAXRANGES);
            if (errCode != 0)
            {
                Console.WriteLine("getTable Failed !!");
                this.session.DeleteSession();
                return errCode;
            }
            
            // Token 4 must be an unsigned integer carrying the MAXRANGES value; otherwise the
            // method returns 138.
            if (response.tokenIs(4) != Data.OPAL_TOKEN.DTA_TOKENID_UINT)
            {
                Console.WriteLine("Unable to determine number of ranges ");
                this.session.DeleteSession();
                return 138;
            }

            //build print string
            printLockingRange = "";
            printLockingRange = printLockingRange + "Locking Range Configuration for " + this.initProtocol.deviceName;

            // getUint32 reads the MAXRANGES value from token 4.
            uint rangeCount = response.getUint32(4);
            // Adds one because range 0, the global range, is listed too; a reply of 8 lists ranges
            // 0 through 8.
            rangeCount += 1;//range numbers:0--15
            for (uint i = 0; i < rangeCount; i++)
            {
                // Iteration 0 uses the global row unchanged. From iteration 1 on, table[8] carries
                // the range number and table[6] has been set to 0x03 at the end of iteration 0,
                // giving the same per-range UID as configureLockingRange.
                if (i != 0)
                    table[8] = Convert.ToByte(i & 0xFF);
                // One Get per range covers every column from RANGESTART to WRITELOCKED, with the
                // token enum values used as column numbers.
                errCode = this.getTable(table, Convert.ToInt32(Data.OPAL_TOKEN.RANGESTART), Convert.ToInt32(Data.OPAL_TOKEN.WRITELOCKED));
                if (errCode != 0)
                {
                    Console.WriteLine("getTable Failed !!");
                    this.session.DeleteSession();
                    return errCode;
                }

                table[6] = 0x03;
                // Column values sit at every fourth token, starting at token 4: start, length, the
                // two lock-enable flags, then the two locked flags. Any nonzero flag prints Y.
                printLockingRange = printLockingRange + "\rLR : " + i + ", Begin = " + response.getUint64(4) + ", for " + response.getUint64(8);
                string rValue = (response.getUint8(12) == 0)? "N":"Y";
                string wValue = (response.getUint8(16) == 0) ? "N" : "Y";
                string rlockedValue = (response.getUint8(20) == 0) ? "N" : "Y";
                string wlockedValue = (response.getUint8(24) == 0) ? "N" : "Y";

                printLockingRange = printLockingRange + "\r\t     RLKEna = " + rValue +   ",\tWLKEna = " + wValue
                                    + ",\tRLocked = " + rlockedValue + ",\tWLocked = " + wlockedValue;
            }
            this.session.DeleteSession();
            Console.WriteLine("Exiting DtaDevOpal:listLockingRanges()");

            return 0;
        }

        /// <summary>
        /// Makes the same call as configureLockingRange; the caller chooses the enabled bits, so 0
        /// clears both lock enables.
        /// </summary>
        public int disableLockingRange(int lockingrange, int enabled, string password)
        {
            return configureLockingRange(lockingrange, enabled, password);
        }

        /// <summary>
        /// Sets a non-global range's start and length, clears all four lock flags, and then rekeys
        /// the range in a second session. Range 0 and negative values return 129 before any
        /// session. For example, range 1, start 2048, length 409600 puts blocks 2048 through 411647
        /// in range 1, unlocked and with a new key.
        /// </summary>
        public int setupLockingRange(int lockingrange, Int64 start, Int64 length, string password)
        {
            int errCode = 0;

            if (lockingrange < 1)
            {
                Console.WriteLine("global locking range cannot be changed");
                return 129;
            }

            byte[] table = new byte[9];
            DtaCommand cmd;
            table[0] = 0xa8;
            for (int i = 0; i < 8; i++)
            {
                table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGRANGE_GLOBAL, i];
            }
            // The range UID is always patched here, because range 0 was rejected above.
            table[6] = 0x03; 
            table[8] = (byte)lockingrange;
            this.session = new DtaSession(this.initProtocol);
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("sessionStart Failed !!");
                this.session.DeleteSession();
                return errCode;
            }

            cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.SET);
            cmd.changeInvokingUid(table);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.VALUES);          // VALUES
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.RANGESTART);
            // start and length are written as unsigned integers converted from the Int64 parameters.
            cmd.addToken((ulong)start);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.RANGELENGTH);
            cmd.addToken((ulong)length);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.READLOCKENABLED);
            cmd.addToken(Data.OPAL_TOKEN.OPAL_FALSE);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.WRITELOCKENABLED);
            cmd.addToken(Data.OPAL_TOKEN.OPAL_FALSE);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.READLOCKED);
            cmd.addToken(Data.OPAL_TOKEN.OPAL_FALSE);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.STARTNAME);       // STARTNAME
            cmd.addToken(Data.OPAL_TOKEN.WRITELOCKED);
            cmd.addToken(Data.OPAL_TOKEN.OPAL_FALSE);
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDNAME);         // ENDNAME
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
            cmd.complete(true);

            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("setupLockingRange Failed");
                this.session.DeleteSession();
                return errCode;
            }
            this.session.DeleteSession();

            // Runs only after the Set session is deleted; a rekey failure is returned even though
            // the start and length are already written.
            errCode = this.rekeyLockingRange(lockingrange, password);
            if (errCode != 0)
            {
                Console.WriteLine("setupLockingRange Unable to reKey Locking range -- Possible security issue");
                return errCode;
            }

            Console.WriteLine(string.Format("LockingRange : {0} starting block : {1} for {2}  blocks configured as unlocked range", lockingrange, start, length));

            return 0;
        }

        /// <summary>
        /// Reads the RANGEKEY column of a range, takes the returned UID from reply token 4, and
        /// sends GenKey to it with empty parameters. Any exception is caught and turned into status
        /// 1.
        /// </summary>
        public int rekeyLockingRange(int lockingrange, string password)
        {
            int errCode = 0;

            try
            {
                byte[] table = new byte[9];
                DtaCommand cmd;
                byte[] rangeUID;
                table[0] = 0xa8;
                for (int i = 0; i < 8; i++)
                {
                    table[i + 1] = Constants.OpalConstants.OPALUID[(int)Data.OPAL_UID.OPAL_LOCKINGRANGE_GLOBAL, i];
                }
                if (lockingrange != 0)
                {
                    table[6] = 0x03; // CELLBLOCK_BYTESTRING
                    table[8] = (byte)lockingrange;
                }

                this.session = new DtaSession(this.initProtocol);
                errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
                if (errCode != 0)
                {
                    Console.WriteLine("sessionStart Failed !!");
                    this.session.DeleteSession();
                    return errCode;
                }

                // Only the RANGEKEY column is read, and its reference comes back as token 4.
                errCode = this.getTable(table, Convert.ToInt32(Data.OPAL_TOKEN.RANGEKEY), Convert.ToInt32(Data.OPAL_TOKEN.RANGEKEY));
                if (errCode != 0)
                {
                    Console.WriteLine("getTable Failed !!");
                    this.session.DeleteSession();
                    return errCode;
                }

                cmd = new DtaCommand();
                cmd.reset(Data.OPAL_UID.OPAL_AUTHORITY_TABLE, Data.OPAL_METHOD.GENKEY);
                // The raw bytes of reply token 4 become the invoking UID, replacing the UID given
                // to reset.
                rangeUID =response.getRawToken(4).ToArray();
                cmd.changeInvokingUid(rangeUID);
                cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
                cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST
                cmd.complete(true);
                errCode = this.session.sendCommand(cmd, response);
                if (errCode != 0)
                {
                    Console.WriteLine("rekeyLockingRange Failed");
                    this.session.DeleteSession();
                    return errCode;
                }

                this.session.DeleteSession();
            }
            catch (Exception e)
            {
                errCode = 1;
                this.session.DeleteSession();
                Console.WriteLine("Error Message : " + e.Message);
            }

            Console.WriteLine(string.Format("LockingRange : {0} reKeyed", lockingrange));

            return errCode;
        }

        /// <summary>
        /// Returns the MSID string from the reply left by getDefaultPassword, or an empty string if
        /// the read failed.
        /// </summary>
        public string getMsidPassword()
        {            
            if(this.getDefaultPassword() != 0)
            {
                Console.WriteLine("Unable to read MSID password!!");
                return "";
            }
            return response.getString(4);
        }

        /// <summary>
        /// Performs the same read as getMsidPassword, but prints the MSID and returns the status
        /// code.
        /// </summary>
        public int printDefaultPassword()
        {
            int errCode = this.getDefaultPassword();
            if(errCode != 0)
            {
                Console.WriteLine("unable to read MSID password");
                return errCode;
            }
            string msidPassword = response.getString(4);
            Console.WriteLine("MSID : " + msidPassword);
            return 0;
        }

        /// <summary>
        /// Reverts the Admin SP using either the SID authority and password or, when PSID is
        /// nonzero, the PSID authority with the password sent unhashed. expectAbort is set on the
        /// session once Revert succeeds, since the drive then ends the session itself.
        /// </summary>
        public int revertTPer(string password, int PSID, int AdminSP)
        {
            int errCode = 0;

            this.session = new DtaSession(this.initProtocol);
            Data.OPAL_UID authType = Data.OPAL_UID.OPAL_SID_UID;
            
            
            // A nonzero PSID switches to the PSID authority and tells the session not to hash the
            // password.
            if(PSID != 0)
            {
                this.session.dontHashPwd();
                authType = Data.OPAL_UID.OPAL_PSID_UID;
            }

            errCode = this.session.start(Data.OPAL_UID.OPAL_ADMINSP_UID, password, authType);
            if(errCode != 0)
            {
                Console.WriteLine("SessionStart Failed !!");
                this.session.DeleteSession();
                return errCode;
            }

            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            // Revert is invoked on the Admin SP UID with an empty parameter list.
            cmd.reset(Data.OPAL_UID.OPAL_ADMINSP_UID, Data.OPAL_METHOD.REVERT);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);       // STARTLIST
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST

            
            cmd.complete(true);
            errCode = this.session.sendCommand(cmd, response);
            if(errCode != 0)
            {
                Console.WriteLine("sendCommand Failed !!");
                this.session.DeleteSession();
                return errCode;
            }
            Console.WriteLine("revertTper completed successfully");
            this.session.expectAbort();
            this.session.DeleteSession();

            return 0;
        }

        /// <summary>
        /// Sends RevertSP to the Locking SP as Admin1. When keep is nonzero, the parameter list
        /// carries one named pair, with the 4-byte keepGlobalRangeKey token as the name and OPAL_TRUE
        /// as the value; when keep is 0, the list is empty.
        /// </summary>
        public int revertLockingSP(string password, uint keep)
        {
            int errCode = 0;
            // Passed as the raw name token when keep is nonzero.
            byte[] keepGlobalRangeKey = new byte[4] { 0x83, 0x06, 0x00, 0x00, };

            this.session = new DtaSession(this.initProtocol);
            errCode = this.session.start(Data.OPAL_UID.OPAL_LOCKINGSP_UID, password, Data.OPAL_UID.OPAL_ADMIN1_UID);
            if (errCode != 0)
            {
                Console.WriteLine("SessionStart Failed !!");
                this.session.DeleteSession();
                return errCode;
            }

            DtaCommand cmd = new DtaCommand();
            response = new DtaResponse();
            response.header = cmd.header;
            // RevertSP is invoked on OPAL_THISSP_UID rather than on the Locking SP UID used to
            // start the session.
            cmd.reset(Data.OPAL_UID.OPAL_THISSP_UID, Data.OPAL_METHOD.REVERTSP);
            cmd.addToken(Data.OPAL_TOKEN.STARTLIST);// STARTLIST
            if (keep != 0)
            {
                cmd.addToken(Data.OPAL_TOKEN.STARTNAME); // STARTNAME
                cmd.addToken(keepGlobalRangeKey);// KeepGlobalRangeKey
                cmd.addToken(Data.OPAL_TOKEN.OPAL_TRUE); // True
                cmd.addToken(Data.OPAL_TOKEN.ENDNAME); // ENDNAME
            }
            cmd.addToken(Data.OPAL_TOKEN.ENDLIST);         // ENDLIST

            cmd.complete(true);
            errCode = this.session.sendCommand(cmd, response);
            if (errCode != 0)
            {
                Console.WriteLine("sendCommand Failed !!");
                this.session.DeleteSession();
                return errCode;
            }
            Console.WriteLine("Revert LockingSP completed successfully");
            this.session.expectAbort();
            this.session.DeleteSession();

            return 0;
        }
    }
}
