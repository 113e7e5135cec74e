/*
 * Unsigned tiny atoms sent as one byte: parameter names and small values.
 */
namespace CYSARIA.IA.COM.Data
{
    public enum OPAL_TINY_ATOM : byte
    {
        UINT_00 = 0x00,
        UINT_01 = 0x01,
        UINT_03 = 0x03,
    }
}
