// Stand-in for the A70 secure element on the programmer's socket: the I2C transport of
// SmartCardChip with the A70 applet behind it.
namespace EmulatedChip
{
    /// <summary>
    /// An emulated A70 (I2C address 0x90) on the socket's I2C bus.
    /// </summary>
    public class A70Chip : SmartCardChip
    {
        /// <summary>
        /// A chip whose persistent state lives in stateFile; a missing file is a blank part as it
        /// leaves the factory. The chip starts powered off.
        /// </summary>
        public A70Chip(string stateFile)
            : base(new A70Applet(stateFile).Process)
        {
        }
    }
}
