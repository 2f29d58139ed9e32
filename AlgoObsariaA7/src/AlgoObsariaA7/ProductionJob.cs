namespace AlgoObsariaA7
{
    /// <summary>
    /// Jobs of the P2 GP data steps and key-and-certificate check, compared with
    /// A7000Parameters.JobProcess. Program is the Syrera driver's provisioning job 4, in which the
    /// check must run. Direct is the data job 0, in which the Syrera GP steps also write and which
    /// fails a step without disabling the module.
    /// </summary>
    public static class ProductionJob
    {
        public const int Direct = 0;
        public const int Program = 4;
    }
}
