// Stand-in for the host framework's exception type (ViperExceptions): the error a driver raises,
// with its error code, for the host to report.
using System;

namespace ViperExceptions
{
    /// <summary>
    /// A driver failure: an error code and the driver's message.
    /// </summary>
    [Serializable]
    public class ViperException : Exception
    {
        public ViperException(Enum errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The code the driver raised, e.g. AlgoFoundation.ErrorCodes.DataVerifyFailed.
        /// </summary>
        public Enum ErrorCode { get; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", ErrorCode, Message);
        }
    }
}
