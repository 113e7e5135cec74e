/*
 * The Revert combo's items, in their order: PSID Revert, Revert TPer, Revert No Erase.
 */
namespace CYSARIA.IA.TCG.LogicCore.View
{
    public enum RevertType
    {
        ByPSID = 0,
        BySID = 1,
        ByAdmin1 = 2,
    }
}
