using System;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// An exception for when there is a driver communications failure.
    /// </summary>
    public class BncsIfModeException : Exception
    {
        /// <summary>
        /// Each exception type here has the same three constructors as System.Exception.
        /// ChangeIfMode and GetIfMode throw this one with a message only. GetIfMode folds the inner
        /// exception's text into that message instead of passing the exception as inner.
        /// </summary>
        public BncsIfModeException() { }
        public BncsIfModeException(string message) : base(message) { }
        public BncsIfModeException(string message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// An exception for when you are sending messages to an disconnected host driver.
    /// </summary>
    public class BncsNotConnectedException : Exception
    {
        /// <summary>
        /// BNCSDevice throws this with no message. The connect state in NetworkStatus carries the
        /// detail.
        /// </summary>
        public BncsNotConnectedException() { }
        public BncsNotConnectedException(string message) : base(message) { }
        public BncsNotConnectedException(string message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// An exception for when a device doesn't have a HostDriverType to perform the requested function.
    /// </summary>
    public class BncsWrongDriverTypeException : Exception
    {
        public BncsWrongDriverTypeException() { }
        public BncsWrongDriverTypeException(string message) : base(message) { }
        public BncsWrongDriverTypeException(string message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// An exception that is raised when there is a failure connecting to or communicating with a BNCS host driver.
    /// </summary>
    public class BncsCommunicationException : Exception
    {
        public BncsCommunicationException() { }
        public BncsCommunicationException(string message) : base(message) { }
        public BncsCommunicationException(string message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// An exception for when there is a failure in parsing an xml file.
    /// </summary>
    public class BncsXmlParseException : Exception
    {
        public BncsXmlParseException() { }
        public BncsXmlParseException(string message) : base(message) { }
        public BncsXmlParseException(string message, Exception ex) : base(message, ex) { }
    }
}
