namespace AlgoObsariaA7
{
    /// <summary>
    /// Stage of the A71CH reliability test, kept in ObsariaA71Data.ReliabilityTest. Data starts at
    /// 1, so the first run checks the credential map and the second, after the lock, the module
    /// state.
    /// </summary>
    public enum ReliabilityTestState : byte
    {
        CHECK_CREDENTIAL_INFO = 1,
        CHECK_MODULE_STATE = 2,
    };
}
