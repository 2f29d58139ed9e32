// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): an
// error that a driver's Validate reports about the job's settings.
using System;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A validation error: a code and the message the host shows.
    /// </summary>
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public DriverValidationError(Enum code, string message)
            : this(Convert.ToInt32(code), message)
        {
            CodeName = code.ToString();
        }

        public int Code { get; }

        /// <summary>
        /// The enum member given as code, when one was given.
        /// </summary>
        public string CodeName { get; }

        public string Message { get; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", CodeName ?? Code.ToString(), Message);
        }
    }
}
