namespace AlgoObsariaA7
{
    /// <summary>
    /// Job-process values of the A71CH operations, compared with A7000Parameters.JobProcess.
    /// AlgoStartTask and INIT_DEVICE are the provisioning job, ObsariaA71chAlgo's
    /// SecureProgrammingVerify (2); TEST_DEVICE and RESTORE_DEVICE are jobs no job selection of
    /// ObsariaA71chAlgo offers, so their branches stay idle in its jobs.
    /// </summary>
    public enum JobProcessType
    {
        AlgoStartTask = 2,
        INIT_DEVICE = 2,
        TEST_DEVICE = 5,
        RESTORE_DEVICE = 6,
    };
}
