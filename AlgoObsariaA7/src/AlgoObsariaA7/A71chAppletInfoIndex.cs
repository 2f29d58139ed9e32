namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Appinfo items to separate selection response into fragments
    /// </summary>
    public enum A71chAppletInfoIndex : byte
    {
        /// <summary>
        /// Contiguous and zero based, 0 to 5, so the values can index a six-element array of
        /// fragments.
        /// </summary>
        SELECT_RESPONSE_1 = 0x00,
        SELECT_RESPONSE_2 = 0x01,
        MODULE_LOCK_STATE = 0x02,
        SCP_AND_INJECTION = 0x03,
        GP_STORAGE_SIZE_1 = 0x04,
        GP_STORAGE_SIZE_2 = 0x05,
    };
#pragma warning restore CS1591
}
