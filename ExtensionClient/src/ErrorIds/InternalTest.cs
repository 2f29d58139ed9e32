namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes resulting from problems with Extension Client.
    /// </summary>
    [Facility(Value = 5)]
    public enum InternalTest
    {
        /// <summary>
        /// Append only. The position sets the integer code.
        /// </summary>
        BadConnectionId,
        BadParameter,
        FailedCreatingConnectionId,
        InvocationException
    }
}
