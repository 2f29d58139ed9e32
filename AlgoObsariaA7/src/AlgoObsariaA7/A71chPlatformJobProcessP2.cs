namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Jobs of the Syrera freeze, debug-mode and reliability steps, compared with
    /// A7000Parameters.JobProcess. DEBUG_MODE_OFF is the provisioning job 4 of the Syrera driver,
    /// in which these steps must run. The two others mirror the P2 reliability test: the lock job
    /// is the Syrera driver's second security job 5, like the P2 service job 3, and the
    /// connectivity test is job 0, like the P2 no-job pass, so the expected credential map of the
    /// P2 helper is that of an untouched module.
    /// </summary>
    public enum A71chPlatformJobProcessP2
    {
        SECURITY_OBJECTS_CONNECTIVITY_TEST = 0,
        DEBUG_MODE_OFF = 4,
        SECURITY_OBJECTS_LOCK = 5,
    };
#pragma warning restore CS1591
}
