using System;
using System.Xml.Serialization;
using AlgoFoundation;
using AlgoI2C;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Base of the drivers built on the P2 smart card, APDU commands and helper. It holds the
    /// parameters, the P2 collaborators and the memory region its operations share, the PKCS#11
    /// use-case builders, the transport key, and the host-facing tests and commands. The derived
    /// driver creates the collaborators and builds the operations in its Init. The class is
    /// abstract, so the host does not list it as a driver of its own.
    /// </summary>
    [Serializable]
    public abstract class ObsariaA71chAlgoP2 : BasicI2CAlgo
    {
        /// <summary>
        /// The use-case builders are created here because the derived driver's Init uses them but
        /// never assigns them.
        /// </summary>
        protected ObsariaA71chAlgoP2()
        {
            AlgoUseCaseMech = new AlgoUseCaseMechanisms();
            AlgoUseCaseAttr = new AlgoUseCaseTemplates();
        }

        /// <summary>
        /// Parameters shared by every operation of the job. The derived driver's Init creates them.
        /// </summary>
        public A7000Parameters A71chPara { get; set; }

        [Configurable("Smallest Possible amount of bytes that can be programmed", ConfigurationAccess.Custom,
          "Can be as small a one Byte.")]
        public long PageSize { get; set; }
        public long DataObjectCount { get; set; }
        public uint DelaytRm { get; set; }
        public uint DelaytWm { get; set; }

        public ObsariaA71chSmartCardP2 ObsariaA71chSmartCardP2 { get; set; }
        public ObsariaA71CHApduCommandsP2 ObsariaA71chCommands { get; set; }
        public ObsariaA71CHHelperP2 ObsariaA71chHelper { get; set; }

        /// <summary>
        /// The GP memory region holding the certificates and the data objects.
        /// </summary>
        public ObsariaA71chDataObjectOperationP2 CertificatesAndDataMemoryRegion { get; set; }

        [XmlIgnore]
        public AlgoUseCaseMechanisms AlgoUseCaseMech { get; set; }

        [XmlIgnore]
        public AlgoUseCaseTemplates AlgoUseCaseAttr { get; set; }

        /// <summary>
        /// The 16-byte key that releases the transport lock. It is virtual so that a driver which
        /// declares it again as a setting overrides it, and the operations reading it through this
        /// base class get the value that driver holds.
        /// </summary>
        public virtual byte[] TransportKey { get; set; }

        /// <summary>
        /// Sends a request to the Secure Appliance or a host crypto service, the same way as
        /// InvokeProvideChipData.
        /// </summary>
        public byte[] ObsariaA71ChInvokeProvideChipData(int dutId, string command, string flags, byte[] data)
        {
            return InvokeProvideChipData(dutId, command, flags, data);
        }

        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true when either transfer fails, meaning no device answered in the socket.
        /// PowerUp and PowerDown are built in Init, so Init must have run.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            Logger.Info(" *** Dut {0}: ALGO-EST - Start*** ", DutId);
            bool esFailed = false;
            PowerUp.Run();

            // Both transfers are sent and checked on their own, so the soft reset still goes out
            // after a failed first transfer.
            if (ObsariaA71chSmartCardP2.ObsariaA71ChSendByte(0x0F, 200).Fail)
            {
                esFailed = true;
            }
            if (ObsariaA71chSmartCardP2.ObsariaA71ChSoftReset().Fail)
            {
                esFailed = true;
            }
            PowerDown.Run();

            Logger.Info(" *** Dut {0}: ALGO-EST - End, --- >>> Result {1}  <<< --- *** ", DutId, esFailed);
            return esFailed;
        }

        /// <summary>
        /// "algo_read" and "algo_lfm" switch the shared parameters to the read job 0xFF; any other
        /// command is unknown. JobProcessEnum keeps the configured job.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: ObsariaA71chAlgoP2 --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string response = "unknown command";
            if (String.Equals(cmd, "algo_read") || String.Equals(cmd, "algo_lfm"))
            {
                A71chPara.JobProcess = 0xFF;
                response = "ok";
            }
            return response;
        }
    }
}
