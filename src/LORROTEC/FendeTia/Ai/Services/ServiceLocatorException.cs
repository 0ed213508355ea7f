namespace LORROTEC.FendeTia.Ai.Services {
    /// <summary> An exception that is thrown when something goes wrong while resolving service. </summary>
    public class ServiceLocatorException : AiException {
        public ServiceLocatorException() {
            // pass.
        }

        public ServiceLocatorException(string message) : base(message) {
            // pass.
        }

        /// <summary>
        /// Wraps the error that stopped a service being found or created; both are passed to
        /// AiException.
        /// </summary>
        public ServiceLocatorException(string message, System.Exception innerException) : base(
            message, innerException
        ) {
            // pass.
        }
    }
}
