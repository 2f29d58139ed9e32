using System;
using System.Collections.Generic;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using System.Linq;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Reads certificates 0 and 1 from the chip and sends each to the security appliance "verify"
    /// script. A certificate that passes is saved into FinalCert0Data or FinalCert1Data for the
    /// results report. The step only compares against the job data when the job both programs and
    /// verifies.
    /// </summary>
    public class ObsariaA70VerifyCertificate : IRun, IOperation
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA70VerifyCertificate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;

            Enabled = true;
        }   

        #region IRun Members

        public bool Optional { get { return false; } }

        public bool Enabled { get { return true; } set { } }

        public string Name { get { return "OBSARIA A70 - Verify Certificate"; } }

        public bool ModifiesDevice
        {
            // This step reports that it modifies the device, unlike the public key check.
            get { return true; }
        }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Verify Certificate: JobProcess {1}", _parms.DutId, _parms.JobProcess);

            if ((_parms.JobProcess == System.Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify)) ||
                (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureVerifyOnly)))
            {
                Logger.Info(" -------- Read Certificate 0 ----------------------------------");

                byte[] certTxBuffer0 = new byte[]
                {
                    0x80, // cla 
                    0x0A, // ins 
                    0x01, // P1
                    0x00, // P2
                    0x00, // Lc
                    0x00,
                    0x03, // TAG_OBJECT
                    0x02, // TAG_TYPE
                    0x01, // TAG_OBJECT_SUBTYPE
                    0x00, // TAG_OBJECT_CERTIFICATE[0]
                };

                _obsariaSmartCard.BlockWrite(certTxBuffer0, 0);


               // A70BlockReadMoreData is used here because a certificate can be longer than a
               // single block read.
               ScReturn retVal = _obsariaSmartCard.A70BlockReadMoreData(200);

                byte[] deviceCert0 = new byte[retVal.RetData.Length];
                Array.Copy(retVal.RetData, 0, deviceCert0, 0, retVal.RetData.Length);


                Logger.Info(" -------- Read Certificate 1 ----------------------------------");                

                byte[] certTxBuffer1 = new byte[] 
                { 
                    0x80, // cla 
                    0x0A, // ins 
                    0x01, // P1
                    0x00, // P2
                    0x00, // Lc
                    0x00,
                    0x03, // TAG_OBJECT
                    0x02, // TAG_TYPE
                    0x01, // TAG_OBJECT_SUBTYPE
                    0x01, // TAG_OBJECT_CERTIFICATE[1]
                };

                // Certificate 1 is always read from the chip, even when the job did not provision
                // it, and the read happens before cert1Provisioned is decided.
                _obsariaSmartCard.BlockWrite(certTxBuffer1, 0);
                ScReturn retVal1 = _obsariaSmartCard.A70BlockReadMoreData(200);
                byte[] deviceCert1 = new byte[retVal1.RetData.Length];
                Array.Copy(retVal1.RetData, 0, deviceCert1, 0, retVal1.RetData.Length);
                bool cert1Provisioned = false;

                // Certificate 1 counts as provisioned only when the job data holds more than 64
                // bytes, so 64 bytes or fewer is treated as absent.
                if (_i2CA7Data.Cert1Data != null && _i2CA7Data.Cert1Data.Length > 64)
                {
                    cert1Provisioned = true;
                }

                Logger.Info(" -------- Verify Certificate 0 ----------------------------------");


                bool ret;

                // In verify-only jobs there is no byte comparison with the job data, and only the
                // appliance decides whether the certificate is valid.
                if (_parms.JobProcess == System.Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
                {
                    ret = _i2CA7Data.Cert0Data.SequenceEqual(deviceCert0);
                    if (!ret)
                    {
                        // Output data only when during developement and testing
                        if (_parms.IsDebug)
                        {
                            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Certificate 0: ",
                                _parms.DutId), deviceCert0);
                        }
                        throw new ViperException(ErrorCodes.CertificateInvalid,
                            " Certificate 0 from device is not a match ");
                    }                    
                }

                var myTokenObject = new object[1];
                SentriXScriptRpcFormatter guardianRpcFormatter = new SentriXScriptRpcFormatter();
                // Convert byte[] to string and add to variable list
                if (_parms.IsDebug) Console.WriteLine(" Adding Temp Cert 0 data arg ");
                myTokenObject[0] = guardianRpcFormatter.ConvertByteArrayToHexString(deviceCert0);

                // Setup script call paramater 
                // Note: the verify script takes a variable list as argument,
                // in this case the certificate 0
                byte[] scriptCallArgs = guardianRpcFormatter.FormatScriptCallArgs("verify", myTokenObject);
              
                // Set script context flags.  The first script call requires the context flag be '1' 
                // The script will return a context number of the handle used for this interaction , all 
                // subsequent script call to the same script should have the script context flag set to '0'
                // with the context value of the context number that the script returned.                
                bool setSetContext = false;
                // 0xFFFF marks that no script context is held yet, so this call asks the appliance
                // to open one.
                if (_i2CA7Data.ScriptDeviceContext == 0xFFFF)
                {
                    setSetContext = true;
                }
                // The second flag is true when certificate 1 is absent, so that the certificate 0
                // call is also the last call for this device.
                string scriptFlags = guardianRpcFormatter.FormatScriptCallFlags(setSetContext, !cert1Provisioned, false,
                                     _i2CA7Data.ScriptDeviceContext);
                if (_parms.IsDebug) Console.WriteLine("scriptFlags: {0}", scriptFlags);

                // invoke script and wait for response from server.                
                byte[] scriptResponse = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, scriptCallArgs); //--- production                  
                // decode recieved script response into a dictionary. contents of the
                // dictionary are valid only if the script execution succeeded.
                var result = guardianRpcFormatter.FormatScriptResponse(scriptResponse);        
                object kw;

                // Check script flags to see if we asked for a context 
                // set context flag must have been set to 1
                if (setSetContext == true)
                {
                    // Find returned context from the dictionary, set response will 
                    // always return a string 'context'
                    object scriptContext;
                    if (!result.TryGetValue("context", out scriptContext))
                    {
                        throw new ViperException(ErrorCodes.GuardianFail,
                            " No context returned from Security Appliance ");
                    }
                    // The context is cast straight to UInt32, so a value of any other type will
                    // throw InvalidCastException here.
                    _i2CA7Data.ScriptDeviceContext = (UInt32)scriptContext;                     
                }

                // When certificate 1 is absent the certificate 0 call was the last call, so the
                // context is reset here and the next device opens a new context.
                if (!cert1Provisioned)
                {
                    _i2CA7Data.ScriptDeviceContext = 0xFFFF;
                }

                // A missing kwargs entry is reported as GuardianFail, whereas the same case for
                // certificate 1 uses CertificateInvalid.
                if (!result.TryGetValue("kwargs", out kw))
                {
                    throw new ViperException(ErrorCodes.GuardianFail,
                        " kwargs does not exist. Error! Certificate 0 Error! ");
                }
                if (_parms.IsDebug) Console.WriteLine(" kwargs found. ");

                // convert the bool to a single byte value.
                // 0 = error and 1 = valid
                byte[] ver = new byte[1];
                // typecast the result list item into a dictionary which is enumerable.
                var kwDict = (Dictionary<string, object>)kw;

                // find the 'values' from the dictionary if it exists.
                // all other index values can be ignored as they are not 'values', rather
                // flags indicating the return status of the 'kw' values.
                // note: The index key for Verified should be present and have the
                // result of the script call as a Boolean value.
                foreach (string key in kwDict.Keys)
                {
                    if (_parms.IsDebug) Console.WriteLine("Verify script response index key = {0} ", key);
                    if (key == "Verified")
                        //--- returns Verified: True
                    {
                        object value;
                        if (kwDict.TryGetValue(key, out value))
                        {
                            // The unboxing cast assumes the value is a bool, and any other type
                            // will throw.
                            bool verified = (bool)value;
                            if (_parms.IsDebug) Console.WriteLine(" Certificate 0 'Verified':{0} ", verified);
                            ver[0] = Convert.ToByte(verified);
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.CertificateInvalid,
                                " Certificate 'Verified' result NOT FOUND! ");
                        }
                    }
                }

                if (ver[0] == 0)
                {
                    throw new ViperException(ErrorCodes.CertificateInvalid, " Certificate 0 - Verification FAILED ");
                }

                // Save off Cert0 data read off the device as it will be returned in test results xml file
                _i2CA7Data.FinalCert0Data = new byte[deviceCert0.Length];
                // The bytes saved are those read from the chip, not the job's Cert0Data, and they
                // are saved only after the appliance has verified them.
                Array.Copy(deviceCert0, 0, _i2CA7Data.FinalCert0Data, 0, _i2CA7Data.FinalCert0Data.Length);

                Logger.Info(" Dut {0}: Certificate 0 Verification Succeeded ", _parms.DutId);

                /////////////////////////////////////////////////////////////////////////
                // Now verify certificate 1
                /////////////////////////////////////////////////////////////////////////

                if (cert1Provisioned)
                {
                    Logger.Info(" -------- Verify Certificate 1 ----------------------------------");

                    if (_parms.JobProcess == System.Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
                    {
                        ret = _i2CA7Data.Cert1Data.SequenceEqual(deviceCert1);
                        if (!ret)
                        {
                            // Output data only when during developement and testing
                            if (_parms.IsDebug)
                            {
                                _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Certificate 1: ",
                                    _parms.DutId), deviceCert1);
                            }
                            throw new ViperException(ErrorCodes.CertificateInvalid,
                                " Certificate 1 from device is not a match ");
                        }                    
                    }
                    

                    myTokenObject = new object[1];
                    guardianRpcFormatter = new SentriXScriptRpcFormatter();
                    // Convert byte[] to string and add to variable list
                    if (_parms.IsDebug)
                        Console.WriteLine(" Adding Temp Cert 1 data arg ");
                    myTokenObject[0] = guardianRpcFormatter.ConvertByteArrayToHexString(deviceCert1);

                    // Setup script call paramater 
                    // Note: the verify script takes a variable list as argument,
                    // in this case the certificate 1
                    scriptCallArgs = guardianRpcFormatter.FormatScriptCallArgs("verify", myTokenObject);
              
                    // Set script context flags.   We are verifying using smart update so flags need to be
                    // set for release type and no context. 
                    scriptFlags = guardianRpcFormatter.FormatScriptCallFlags(false, true, false, _i2CA7Data.ScriptDeviceContext);
                    if (_parms.IsDebug) Console.WriteLine("scriptFlags: {0}", scriptFlags);

                    // invoke script and wait for response from server.
                    scriptResponse = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, scriptCallArgs); //--- production 
         
                    // decode recieved script response into a dictionary. contents of the
                    // dictionary are valid only if the script execution succeeded.
                    result = guardianRpcFormatter.FormatScriptResponse(scriptResponse);

                    // The context is reset to 0xFFFF straight after the last call, so that the
                    // next device opens a new context. If certificate 1 is absent the reset
                    // happens after the certificate 0 call instead.
                    _i2CA7Data.ScriptDeviceContext = 0xFFFF;

                    // If this call fails, the context has already been reset.
                    if (!result.TryGetValue("kwargs", out kw))
                    {
                        throw new ViperException(ErrorCodes.CertificateInvalid, 
                            " kwargs does not exist. Certificate 1 Error! ");
                    }
                    if (_parms.IsDebug) Console.WriteLine(" Certificate 1 kwargs found. ");

                    // convert the bool to a single byte value.
                    // 0 = error and 1 = valid
                    ver = new byte[1];
                    // typecast the result list item into a dictionary which is enumerable.
                    kwDict = (Dictionary<string, object>)kw;

                    // find the 'values' from the dictionary if it exists.
                    // all other index values can be ignored as they are not 'values', rather
                    // flags indicating the return status of the 'kw' values.
                    // note: The index key for Verified should be present and have the
                    // result of the script call as a Boolean value.
                    foreach (string key in kwDict.Keys)
                    {
                        if (_parms.IsDebug) Console.WriteLine("Verify script response index key = {0} ", key);
                        
                        if (key == "Verified")        //--- returns Verified: True
                        {
                            object value;
                            if (kwDict.TryGetValue(key, out value))
                            {
                                bool verified = (bool)value;
                                if (_parms.IsDebug) Console.WriteLine(" Certificate 1 'Verified':{0} ", verified);
                                ver[0] = Convert.ToByte(verified);
                            }
                            else
                            {
                                throw new ViperException(ErrorCodes.CertificateInvalid, 
                                    " Certificate 'Verified' result NOT FOUND! ");
                            }
                        }
                    }
                    
                    // A missing "Verified" key leaves ver[0] at 0, which fails certificate 1 in
                    // the same way as certificate 0.
                    if (ver[0] == 0)
                    {
                        throw new ViperException(ErrorCodes.CertificateInvalid,
                            " Certificate 1 verification failed by the Secure Appliance.");
                    }

                    // Save off Cert1 data read off the device as it will be returned in test results xml file
                    _i2CA7Data.FinalCert1Data = new byte[deviceCert1.Length];
                    Array.Copy(deviceCert1, 0, _i2CA7Data.FinalCert1Data, 0, _i2CA7Data.FinalCert1Data.Length);

                    Logger.Info(" **** Dut {0}: Certificate 1 Verification Succeeded", _parms.DutId);
                }
            }
        }

        #endregion 

        #region IOperation Members
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial
        {
            get { return true; }
        }
        #endregion
    }
}
