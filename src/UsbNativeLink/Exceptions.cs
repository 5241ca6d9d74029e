using System;
namespace UsbNativeLink
{
    /// <summary>
    /// Represents an exception at the link layer. This exception will be thrown if a link layer call
    /// fails with a critical error.
    /// </summary>
    public class LLLinkException : Exception
    {
        /// <summary>
        /// Constructs an <see cref="LLLinkException"/> exception
        /// </summary>
        /// <param name="str">The error message to be associated witht the exception</param>
        public LLLinkException(string str) : base(str)
        {
        }

        /// <summary>
        /// Constructs an <see cref="LLLinkException"/> exception
        /// </summary>
        public LLLinkException() : base() { }

    }

    /// <summary>
    /// Represents an exception at the link layer. This exception will be thrown if a link layer debugger 
    /// abort command is received.
    /// </summary>
    public class LLLinkAbortedException : Exception
    {
        /// <summary>
        /// Constructs an <see cref="LLLinkAbortedException"/> exception
        /// </summary>
        /// <param name="str">The error message to be associated witht the exception</param>
        public LLLinkAbortedException(string str) : base(str)
        {
        }

        /// <summary>
        /// Constructs an <see cref="LLLinkAbortedException"/> exception
        /// </summary>
        public LLLinkAbortedException() : base() { }
    }

}
