namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Error codes resulting from problems in SMARTS configuration services.
    /// </summary>
    [Facility(Value = 3)]
    public enum Configuration
    {
        /// <summary>
        /// Append only. Reordering changes the stored codes.
        /// </summary>
        BadSystemId,
        InvalidOperationID,
        UnknownException
    }
}
