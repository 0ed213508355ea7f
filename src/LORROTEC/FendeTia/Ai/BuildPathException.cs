/*
 * Declares an AiException subtype with empty, message, and message-plus-cause constructors, each
 * passing its arguments to the base constructor.
 */
using System;

namespace LORROTEC.FendeTia.Ai {
    public class BuildPathException : AiException {
        public BuildPathException() { }
        public BuildPathException(string message) : base(message) { }
        public BuildPathException(string message, Exception innerException) : base(message, innerException) { }
    }
}
