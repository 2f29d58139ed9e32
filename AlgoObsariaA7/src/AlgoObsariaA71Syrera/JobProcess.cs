namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Jobs of the Syrera public-key and SCP setup steps, compared with A7000Parameters.JobProcess.
    /// Both steps belong to the provisioning job 4 of the driver.
    /// </summary>
    public static class JobProcess
    {
        public const int JobFactory = 4;
        public const int WriteVerifyPubKey = 4;
    }
}
