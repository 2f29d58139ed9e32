namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates Number of Attemps values
    /// </summary>
    public enum A71chNumberOfAttemptsP2 : byte
    {
        /// <summary>
        /// Both members equal 0x02, so converting 2 back to a name can return either one.
        /// </summary>
        DUE_TO_STATUS_ERROR = 0x02,

        /// <summary> 
        /// If AlgoObsariaA7.ViperA71ch.RepeatAttempts is set to True, the attempts are repeated DUE_TO_MESSAGE_RESPONSE times.
        /// </summary>
        DUE_TO_MESSAGE_RESPONSE = 0x02,
    };
#pragma warning restore CS1591
}
