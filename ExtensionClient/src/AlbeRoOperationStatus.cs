namespace ExtensionClient
{
    /// <summary>
    /// AlbeRo operation statuses.
    /// </summary>
    public enum AlbeRoOperationStatus
    {
        /// <summary>
        /// This enum sits outside the ErrorIds namespace, so ErrorIdUtils does not register it and
        /// it needs no FacilityAttribute.
        /// </summary>
        Success,
        Pending,
        Failure
    }
}
