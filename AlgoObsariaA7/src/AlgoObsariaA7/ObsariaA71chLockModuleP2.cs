/*
 * Locks the secure module of one DUT over I2C as a provisioning step, and does so only in job
 * provisioning mode when the lock feature is on. Run takes the mode and DUT id from the parameter
 * object and the LockModule flag from the shared per-device data, then passes the lock command to
 * the APDU commands object. If the lock returns anything but ERROR_OK, it tries to put the module
 * into an unusable state, logs an error if that also fails, and then throws a ViperException
 * whatever the outcome of that attempt. The other interface members return constant values: the
 * step is not optional, modifies the device and runs serially.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoI2CPhy;
using AlgoFoundation;

namespace AlgoObsariaA7
{
    //-------------------------------------------------------------------------
    //Class <ObsariaA71chLockModuleP2>
    //---------------------------
    //-------------------------------------------------------------------------
    public class ObsariaA71chLockModuleP2  : IRun
    {
        /// <summary>
        /// Issues the lock and unusable-state commands, both addressed by the DUT id from _parms.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Run reads Features.LockModule from this object at run time, not at construction.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        /// <summary>
        /// Stores the given references without checking them, so a null parameter, data or commands
        /// object only shows up when Run dereferences it.
        /// </summary>
        public ObsariaA71chLockModuleP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            // Enabled is a settable auto-property that starts true; Run does not read it itself.
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = ObsariaA71chCommands;
        }

        //---------------------------------------------------------------------
        //Function <Run>       
        //-------------------------------
        /// <summary>
        /// Run the provisioning step
        /// </summary>        
        //---------------------------------------------------------------------
        public void Run()
        {
            //Since lock module step is executed only for Job, we need to ensure feature is enabled
            if (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB)
            {
                // Run acts only when both conditions hold; in any other mode, or with the feature
                // off, it returns without sending anything to the device.
                if (_i2CA71chData.Features.LockModule == true)
                {
                    // The placeholder value is overwritten right away by the result of the lock
                    // command.
                    A71chApduErrorCodeP2 retApduError = A71chApduErrorCodeP2.ERROR_UNKNOWN;

                    //Locking module by writing in GPS area of configuration
                    retApduError = _obsariaA71CHCommands.LockModuleCommand(_parms.DutId);

                    // Any result other than ERROR_OK counts as a failed lock.
                    if (retApduError != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // The result of this recovery attempt only decides whether an extra error
                        // is logged; it does not stop the throw below.
                        if (_obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.",_parms.DutId);
                        }
                        // The message names the DUT id, this class's name taken through
                        // reflection, and the lock command's own error code, under the data block
                        // corruption error code.
                        throw new ViperException(ErrorCodes.AlgoErr_DataBlockCorruption, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name, retApduError));
                    }//if (retApduError != A71chApduErrorCodeP2.ERROR_OK)
                }//if (_i2CA71chData.Features.LockModule == true)
            }//if (_parms.JobProcess == (int)A7000ProvisioningModeP2.E_PROVISIONING_MODE_JOB)

}//Run

        #region IOperation Members

        //---------------------------------------------------------------------
        //Attribute <Optional>        
        //-------------------------------
        /// <summary>
        /// Additional provisioning step
        /// </summary>
        //---------------------------------------------------------------------
        public bool Optional { get { return false; } }

        //---------------------------------------------------------------------
        //Attribute <Enabled>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Enabled { get; set; }

        //---------------------------------------------------------------------
        //Attribute <Name>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Name { get { return "OBSARIA A71CH Lock Module"; } }

        //---------------------------------------------------------------------
        //Attribute <ModifiesDevice>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool ModifiesDevice { get { return true; } }

        //---------------------------------------------------------------------
        //Function <Validate>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Test>        
        //-------------------------------
        //---------------------------------------------------------------------
        public bool Test(Collection<DriverValidationError> errors) { return false; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Put>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Put(string cmd) { return null; }
        //-------------------------------

        //---------------------------------------------------------------------
        //Function <Get>        
        //-------------------------------
        //---------------------------------------------------------------------
        public string Get(string msg) { return null; }

        //---------------------------------------------------------------------
        //Function <PutData>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public byte[] PutData(byte[] data) { return new byte[0]; }

        //---------------------------------------------------------------------
        //Function <GetData>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public byte[] GetData(byte[] data) { return new byte[0]; }

        //---------------------------------------------------------------------
        //Function <RunSerial>        
        //-------------------------------
        //---------------------------------------------------------------------        
        public bool RunSerial { get { return true; } }


        #endregion

        /// <summary>
        /// One static logger is shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


    }//class
}//namespace
