using System;

namespace DraveTec
{
    public class ModuleUpdaterUserCancelException : Exception
    {

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterUserCancelException class with a default message
        /// </summary>
        public ModuleUpdaterUserCancelException() : base("Module update has been canceled by the user")
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterUserCancelException class with the message specified
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ModuleUpdaterUserCancelException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterUserCancelException class with the message specified and inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerExc">The inner exception to embed.</param>
        public ModuleUpdaterUserCancelException(string message, Exception innerExc) : base(message, innerExc)
        {
        }

    }

    public class ModuleUpdaterSystemStopException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterSystemStopException class with a default message
        /// </summary>
        public ModuleUpdaterSystemStopException() : base("Module update is stopped due to system fault")
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterSystemStopException class with the message specified
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ModuleUpdaterSystemStopException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterSystemStopException class with the message specified and inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerExc">The inner exception to embed.</param>
        public ModuleUpdaterSystemStopException(string message, Exception innerExc) : base(message, innerExc)
        {
        }

    }
    public class ModuleUpdaterFileTransferTimeoutException: Exception
    {
        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterFileTransferTimeoutException class with a default message
        /// </summary>
        public ModuleUpdaterFileTransferTimeoutException() : base("File Transfer is Timed Out")
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterFileTransferTimeoutException class with the message specified
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ModuleUpdaterFileTransferTimeoutException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleUpdaterFileTransferTimeoutException class with the message specified and inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerExc">The inner exception to embed.</param>
        public ModuleUpdaterFileTransferTimeoutException(string message, Exception innerExc) : base(message, innerExc)
        {
        }

    }
}
