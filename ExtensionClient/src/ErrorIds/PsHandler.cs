namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Description of PS handler errors.
    /// </summary>
    [Facility(Value = 10)]
    public enum PsHandler
    {
        /// <summary>
        /// Append only. The position sets the code.
        /// </summary>
        InvocationException
    }
}
