// Stand-in for the A71CH secure element on the programmer's socket: the I2C transport of
// SmartCardChip with the A71CH applet behind it.
namespace EmulatedChip
{
    /// <summary>
    /// An emulated A71CH (I2C address 0x92) on the socket's I2C bus.
    /// </summary>
    public class A71chChip : SmartCardChip
    {
        /// <summary>
        /// A chip whose persistent state lives in stateFile; a missing file is a blank chip as it
        /// leaves the factory. The chip starts powered off.
        /// </summary>
        public A71chChip(string stateFile)
            : base(new A71chApplet(stateFile).Process)
        {
        }
    }
}
