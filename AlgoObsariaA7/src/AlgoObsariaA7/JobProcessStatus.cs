namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Jobs of the Syrera pre-written device check, compared with A7000Parameters.JobProcess.
    /// The check runs in the provisioning job 4: on a blank part it only confirms that key pair 1
    /// is free and nothing is locked, and on a factory-written part it reads the lookup table and
    /// the factory certificates the later steps need. Provision-and-log is the driver's second
    /// security job 5, the "Read &amp; Log Device Info" job that unlocks the module with the
    /// transport key (Defines.FTPM_JOB_PROCESS_MODULE_UNLOCK).
    /// </summary>
    public enum JobProcessStatus
    {
        CHECK_PREVIOUSLY_PROV_DEVICE = 4,
        PROVISION_AND_LOG = 5,
    };
#pragma warning restore CS1591
}
