/*
 * Method status codes a drive returns in the status list that ends every method reply.
 */
namespace CYSARIA.IA.COM.Data
{
    public enum OPALSTATUSCODE
    {
        SUCCESS = 0x00,
        NOT_AUTHORIZED = 0x01,
        SP_BUSY = 0x03,
        SP_FAILED = 0x04,
        SP_DISABLED = 0x05,
        SP_FROZEN = 0x06,
        NO_SESSIONS_AVAILABLE = 0x07,
        UNIQUENESS_CONFLICT = 0x08,
        INSUFFICIENT_SPACE = 0x09,
        INSUFFICIENT_ROWS = 0x0A,
        INVALID_FUNCTION = 0x0B,
        INVALID_PARAMETER = 0x0C,
        INVALID_REFERENCE = 0x0D,
        TPER_MALFUNCTION = 0x0F,
        TRANSACTION_FAILURE = 0x10,
        RESPONSE_OVERFLOW = 0x11,
        AUTHORITY_LOCKED_OUT = 0x12,
        FAIL = 0x3F,
    }
}
