namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Provisioning modes of the P2 lookup-table and module-lock steps, compared with
    /// A7000Parameters.JobProcess. The job mode reads its settings from the product properties
    /// that only the P2 production job 2 fetches, so it is 2. The enrollment mode writes the
    /// lookup table without them, which is what the Syrera driver needs in its provisioning job
    /// 4.
    /// </summary>
    public enum A7000ProvisioningModeP2
    {
        E_PROVISIONING_MODE_JOB = 2,
        E_PROVISIONING_MODE_ENROLLMENT = 4,
    };
#pragma warning restore CS1591
}
