/*
 * Exception type whose three constructors pass an optional message and inner exception straight to
 * System.Exception.
 */
namespace LORROTEC.FendeTia.Ai
{
    public class AiException : System.Exception
    {
        public AiException():base()
        {}
        public AiException(string message):base(message)
        {}
        /// <summary>
        /// Wrapping keeps the original failure reachable through InnerException.
        /// </summary>
        public AiException(string message, System.Exception innerException):base(message, innerException)
        {}
    }
}
