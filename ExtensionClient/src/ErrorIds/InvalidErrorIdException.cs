namespace ExtensionClient.ErrorIds
{
    using System;

    /// <summary>
    /// Exception thrown when converting an invalid int value to an enum value.
    /// </summary>
    public class InvalidErrorIdException : ApplicationException
    {
        /// <summary>
        /// Thrown for every conversion failure in ErrorIdUtils, including those in its static
        /// constructor. innerException may be null.
        /// </summary>
        public InvalidErrorIdException(string message, System.Exception innerException)
            : base(message, innerException)
        {
            return;
        }

        /// <summary>
        /// Convenience form that passes a null inner exception.
        /// </summary>
        public InvalidErrorIdException(string message)
            : this(message, (System.Exception)null)
        {
            return;
        }
    }
}
