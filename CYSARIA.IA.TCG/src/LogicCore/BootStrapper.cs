/*
 * Startup entry that stores the given locator as the global ServiceProvider instance and then
 * builds its registrations.
 */
using CYSARIA.IA.TCG.Interfaces;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class BootStrapper
    {
        public static void Initialize(IAutoFacLocator autoFacLocator)
        {
            ServiceProvider.RegisterServiceLocator(autoFacLocator);

            ServiceProvider.Instance.Register();
        }
    }
}
