namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Module lock and SCP settings in the P2 product properties. The values are those of the
    /// Syrera driver's own choice of the same four settings (A71ModLockScpOptions: lock without SCP
    /// 1, lock with inactive SCP 3, unlocked with active SCP 4, unlocked with inactive SCP 5).
    /// The P2 certificate step reads the SCP keys from the script unless the setting is 1, the
    /// only one without SCP keys.
    /// </summary>
    public enum ObsariaA71ChScpSettings : byte
    {
        DoNotProvisionScpKeysAndLockModule = 0x01,
        ProvisionScpKeysOnlyAndLockModule = 0x03,
        ProvisionScpKeysAndLockSCP = 0x04,
        ProvisionScpKeysOnlyAndDoNotLockModule = 0x05,
    };
#pragma warning restore CS1591
}
