namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Job of the P2 product-properties step, compared with A7000Parameters.JobProcess. The step
    /// fetches the settings the P2 production steps read on job 2, so ProvisioningJob is 2.
    /// </summary>
    public enum AlgoObsariaA7_JobProcess
    {
        ProvisioningJob = 2,
    };
#pragma warning restore CS1591
}
