namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Structure to pass a symmetric key value to A71ch.SetSymmetricKey().
    /// </summary>
    public struct A71chSymmetricKey
    {
#pragma warning restore CS1591
        /// <summary>
        /// The symmetric key value.
        /// </summary>
        public byte[] keyValue;
    };
}
