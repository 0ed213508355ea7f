/*
 * Save-serialized logging contract with Debug, Warn and Error calls taking any object.
 */
namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerializeInterface]
    public interface ILogger
    {
        void Debug(object message);
        void Warn(object message);
        void Error(object message);
    }
}
