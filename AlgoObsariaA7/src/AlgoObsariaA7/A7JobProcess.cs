namespace AlgoObsariaA7
{
    /// <summary>
    /// Job-process values of the A71CH key and certificate steps. GenerateKeyPairAndWriteCert is
    /// ObsariaA71chAlgo's SecureProgrammingVerify (2); PersoFuseLockAndGetUID is a job no job
    /// selection of ObsariaA71chAlgo offers.
    /// </summary>
    public enum A7JobProcess
    {
        GenerateKeyPairAndWriteCert = 2,
        PersoFuseLockAndGetUID = 7,
    };
}
