/*
 * The Initial Setup combo's items, in their order: Initial Setup, Set SID Password, Set Admin
 * Password.
 */
namespace CYSARIA.IA.TCG.LogicCore.View
{
    public enum InitialSetupType
    {
        ByRandomPasswd = 0,
        ByPSIDPasswd = 1,
        ByATADriveSetup = 2,
    }
}
