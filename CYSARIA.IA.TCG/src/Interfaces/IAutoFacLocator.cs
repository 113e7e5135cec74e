/*
 * Contract for building a service container and resolving services by type or name.
 */
namespace CYSARIA.IA.TCG.Interfaces
{
    public interface IAutoFacLocator
    {
        void Register();
        T Get<T>();
        T Get<T>(string typeName);
    }
}
