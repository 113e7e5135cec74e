/*
 * One-byte tokens: the control tokens of the stream, the tiny atoms that name parameters and
 * columns and carry booleans, and the kinds DtaResponse.tokenIs reports for an atom. A value is
 * sent as its byte, so several names share a value where the spec numbers them alike.
 */
namespace CYSARIA.IA.COM.Data
{
    public enum OPAL_TOKEN : byte
    {
        // Boolean values, parameter names and column names
        OPAL_FALSE = 0x00,
        HOSTPROPERTIES = 0x00,
        WHERE = 0x00,
        OPAL_TRUE = 0x01,
        VALUES = 0x01,
        MBRENABLE = 0x01,
        MBRDONE = 0x02,
        PIN = 0x03,
        STARTCOLUMN = 0x03,
        RANGESTART = 0x03,
        ENDCOLUMN = 0x04,
        MAXRANGES = 0x04,
        RANGELENGTH = 0x04,
        READLOCKENABLED = 0x05,
        LIFECYCLE = 0x06,
        WRITELOCKENABLED = 0x06,
        READLOCKED = 0x07,
        WRITELOCKED = 0x08,
        RANGEKEY = 0x0A,
        // Atom kinds answered by DtaResponse.tokenIs
        DTA_TOKENID_BYTESTRING = 0xE0,
        DTA_TOKENID_SINT = 0xE1,
        DTA_TOKENID_UINT = 0xE2,
        // Control tokens
        STARTLIST = 0xF0,
        ENDLIST = 0xF1,
        STARTNAME = 0xF2,
        ENDNAME = 0xF3,
        CALL = 0xF8,
        ENDOFDATA = 0xF9,
        ENDOFSESSION = 0xFA,
        EMPTYATOM = 0xFF,
    }
}
