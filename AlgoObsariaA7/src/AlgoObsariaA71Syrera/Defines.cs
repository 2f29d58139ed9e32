namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Jobs of the Syrera enter-programming-mode step, compared with A7000Parameters.JobProcess.
    /// FT_PROVISION is the driver's provisioning job 4. MODULE_UNLOCK is the driver's second
    /// security job 5, the "Read &amp; Log Device Info" job for which the transport key is set.
    /// FT_READ and DECRYPT take the places of the P2 step's factory reset and full-state read (0
    /// and 0xFF): they and MODULE_UNLOCK are the jobs for which the step throws on an error
    /// without disabling the module, as the P2 step does for 0, 255 and its full unlock.
    /// </summary>
    public static class Defines
    {
        public const int FTPM_JOB_PROCESS_FT_READ = 0;
        public const int FTPM_JOB_PROCESS_FT_PROVISION = 4;
        public const int FTPM_JOB_PROCESS_MODULE_UNLOCK = 5;
        public const int FTPM_JOB_PROCESS_DECRYPT = 0xFF;
    }
}
