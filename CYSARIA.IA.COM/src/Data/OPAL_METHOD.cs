/*
 * Names the rows of OpalConstants.OPALMETHOD, the 8-byte method UIDs that reset() sends after the
 * invoking UID.
 */
namespace CYSARIA.IA.COM.Data
{
    public enum OPAL_METHOD
    {
        PROPERTIES = 0,
        STARTSESSION = 1,
        GET = 2,
        SET = 3,
        ACTIVATE = 4,
        GENKEY = 5,
        REVERT = 6,
        REVERTSP = 7,
        AUTHENTICATE = 8,
        EAUTHENTICATE = 9,
    }
}
