/*
 * Names the rows of OpalConstants.OPALUID: each value is the row index that holds that object's
 * 8-byte UID, so addToken(OPAL_UID) and the session's authority lookup send the row it names.
 */
namespace CYSARIA.IA.COM.Data
{
    public enum OPAL_UID
    {
        OPAL_SMUID_UID = 0,
        OPAL_THISSP_UID = 1,
        OPAL_ADMINSP_UID = 2,
        OPAL_LOCKINGSP_UID = 3,
        OPAL_ANYBODY_UID = 4,
        OPAL_SID_UID = 5,
        OPAL_ADMIN1_UID = 6,
        OPAL_USER1_UID = 7,
        OPAL_PSID_UID = 8,
        OPAL_AUTHORITY_TABLE = 9,
        OPAL_C_PIN_TABLE = 10,
        OPAL_LOCKING_TABLE = 11,
        OPAL_LOCKING_INFO_TABLE = 12,
        OPAL_LOCKINGRANGE_GLOBAL = 13,
        OPAL_LOCKINGRANGE_ACE_RDLOCKED = 14,
        OPAL_LOCKINGRANGE_ACE_WRLOCKED = 15,
        OPAL_MBRCONTROL = 16,
        OPAL_MBR = 17,
        OPAL_K_AES_256_GLOBAL = 18,
        OPAL_K_AES_128_GLOBAL = 19,
        OPAL_C_PIN_ADMIN1 = 20,
        OPAL_C_PIN_USER1 = 21,
        OPAL_C_PIN_PSID = 22,
        OPAL_LOCKING_INFO = 23,
        OPAL_DATASTORE = 24,
        OPAL_C_PIN_MSID = 25,
        OPAL_C_PIN_SID = 26,
        OPAL_UID_HEXFF = 27,
    }
}
