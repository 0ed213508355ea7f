/*
 * Service lookup by type, with a deserialization flag, plus services that initialize from that
 * locator.
 */
namespace LORROTEC.FendeTia.Ai.Services
{

     public interface IServiceLocator
     {
         T FindService<T>();
         bool IsDeserialization();
     }

    public interface IInitializableService
    {
        void Init(IServiceLocator locator);
    }
}
