/*
 * Static holder for the application-wide locator; Instance stays null until RegisterServiceLocator
 * or its setter assigns it.
 */
using CYSARIA.IA.TCG.Interfaces;

namespace CYSARIA.IA.TCG.LogicCore
{
    public class ServiceProvider
    {
        public static IAutoFacLocator Instance { get; set; }

        public static void RegisterServiceLocator(IAutoFacLocator service)
        {
            Instance = service;
        }
    }
}
