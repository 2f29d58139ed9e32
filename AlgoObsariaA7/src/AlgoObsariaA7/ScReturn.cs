/*
 * Holds one smart-card reply: tag, length, extended length, the two status bytes and payload. Tag,
 * Sw1 and Sw2 start at 0xFF and the payload as one byte.
 */
using System;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ScReturn
    {
        public ScReturn()
        {
            Tag = 0xFF;
            Sw1 = 0xFF;
            Sw2 = 0xFF;
            RetData = new byte[1];
        }
        
        public byte Tag { get; set; }
        public byte Length { get; set; } 
        public uint ExtLength { get; set; }  
        public byte Sw1 { get; set; }
        public byte Sw2 { get; set; }
        public byte[] RetData { get; set; }
    }
}
