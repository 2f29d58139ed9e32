namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Jobs of the P2 enter-programming-mode, GP freeze and security-object freeze steps, compared
    /// with A7000Parameters.JobProcess. The P2 steps run production on job 2 (they test the
    /// literal 2), so the provisioning job is 2. The full module unlock is the second security job
    /// 3 that ObsariaA71chAlgo also counts as security programming. The factory reset erases the
    /// module and freezes GP data like the data job 0 of the GP steps, and reading the full module
    /// state is the read job 0xFF set by "algo_read"; these two and the full unlock are the jobs
    /// for which the P2 step throws on an error without disabling the module.
    /// </summary>
    public enum eProcess
    {
        eFactoryReset = 0,
        eA71chMpProvisioning = 2,
        eFulllModuleUnlock = 3,
        eGetFullModuleState = 0xFF,
    };
#pragma warning restore CS1591
}
