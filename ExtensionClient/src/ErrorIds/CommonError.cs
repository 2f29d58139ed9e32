namespace ExtensionClient.ErrorIds
{
    /// <summary>
    /// Enumerates common error types are returned to AlbeRo tools.
    /// </summary>
    [Facility(Value = 11)]
    public enum CommonError
    {
        /// <summary>
        /// None is value 1 here, not 0. Keep this order.
        /// </summary>
        OperationTimedOut,
        None,
    }
}
