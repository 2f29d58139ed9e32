using System.Reflection;
using System.Runtime.CompilerServices;

namespace AlgoFoundation
{
    /// <summary>
    /// The version a driver reports to the host: the interface generation of the algorithm
    /// (e.g. "i2c_V03") and the algorithm's own version (e.g. "1.8.9.19").
    /// </summary>
    public class AlgoVersioning
    {
        /// <summary>
        /// Reports no interface generation and the version of the driver assembly that creates it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AlgoVersioning()
            : this(string.Empty, Assembly.GetCallingAssembly().GetName().Version.ToString())
        {
        }

        public AlgoVersioning(string interfaceVersion, string algoVersion)
        {
            InterfaceVersion = interfaceVersion;
            AlgoVersion = algoVersion;
        }

        /// <summary>
        /// Interface generation of the algorithm, e.g. "i2c_V03".
        /// </summary>
        public string InterfaceVersion { get; }

        /// <summary>
        /// Version of the algorithm, e.g. "1.8.9.19".
        /// </summary>
        public string AlgoVersion { get; }
    }
}
