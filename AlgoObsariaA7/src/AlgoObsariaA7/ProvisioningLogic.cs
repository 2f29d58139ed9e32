namespace AlgoObsariaA7
{
    /// <summary>
    /// Job-process values of the A71CH provisioning jobs. PROVISIONING is ObsariaA71chAlgo's
    /// SecureProgrammingVerify (2); PROVISIONING_AND_PAIRING is 3, the other value
    /// ObsariaA71chAlgo.IsSecurityProgrammingEnabled counts as security programming.
    /// </summary>
    public enum ProvisioningLogic
    {
        PROVISIONING = 2,
        PROVISIONING_AND_PAIRING = 3,
    };
}
