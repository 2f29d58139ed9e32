namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Jobs of the P2 reliability test and SCP setup, compared with A7000Parameters.JobProcess.
    /// The values are the ones the reliability test lists: 2 the final production job, 3 the
    /// service job and 0 no job (engineering pass-through), which the P2 helper's expected
    /// credential map also tells apart by testing for 0.
    /// </summary>
    public enum ObsariaA71JobProcessIndexP2
    {
        NO_JOB_PROCESS = 0,
        FINAL_JOB_PROCESS = 2,
        SERVICE_JOB_PROCESS = 3,
    };
#pragma warning restore CS1591
}
