/*
 * The Initial Setup combo's items, in their order: Initial Setup, Set SID Password, Set Admin
 * Password.
 */
namespace CYSARIA.IA.TCG.LogicCore.View
{
    public enum InitialSetupType
    {
        InitialSetup = 0,
        SetSIDPassword = 1,
        SetAdminPassword = 2,
    }
}
