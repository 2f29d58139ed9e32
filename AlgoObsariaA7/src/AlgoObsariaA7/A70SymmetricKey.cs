namespace AlgoObsariaA7
{
    ///
	/// Structure to pass a symmetric key value to @ref SetSymmetricKey().
	///
#pragma warning disable CS1591
    public struct A70SymmetricKey
    {
#pragma warning restore CS1591
        /// <summary>
        /// The symmetric key value.
        /// </summary>
        public byte[] keyValue;
    };
}
