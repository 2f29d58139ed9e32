/*
 * Creates each driver by reflection, calls Init and checks two rules: the case-sensitive Put
 * command that switches the job to a read, and the validation of job settings. The Validate helper
 * sets the job and the device state before Init, runs the driver's Validate and returns the errors
 * as one joined string. It also asserts that the returned flag agrees with the error list.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2C;
using AlgoObsariaA7;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

// Pkcs11Interop detects the platform once per process and fails when two threads race to do it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The rules of the five drivers that need no chip: the read command and the validation of
    /// the job's settings.
    /// </summary>
    public class DriverRulesTests
    {
        [Theory]
        [InlineData(typeof(ObsariaA7Algo))]
        [InlineData(typeof(AlgoObsariaA70G2.ObsariaA70AlgoG2))]
        [InlineData(typeof(AlgoObsariaA70.ObsariaA70Algo))]
        [InlineData(typeof(ObsariaA71chAlgo))]
        [InlineData(typeof(AlgoObsariaA71Syrera.ObsariaA71AlgoSyrera))]
        public void PutAlgoReadTurnsTheJobIntoAReadAndOtherCommandsAreUnknown(Type driverType)
        {
            var driver = (BasicI2CAlgo)Activator.CreateInstance(driverType);
            driver.Init();
            // The parameters sit behind A7Para, or behind A71chPara on a driver without A7Para.
            // Both are read as A7000Parameters, so the same JobProcess check works for all five
            // drivers.
            var parameters = (A7000Parameters)(driverType.GetProperty("A7Para") ?? driverType.GetProperty("A71chPara")).GetValue(driver);
            int job = parameters.JobProcess;

            // The command is matched case-sensitively. "Algo_Read" answers "unknown command" and
            // must leave JobProcess as Init set it, while "algo_read" switches it to 0xFF.
            Assert.Equal("unknown command", driver.Put("Algo_Read"));
            Assert.Equal(job, parameters.JobProcess);
            Assert.Equal("ok", driver.Put("algo_read"));
            Assert.Equal(0xFF, parameters.JobProcess);
        }

        [Theory]
        [InlineData(typeof(ObsariaA7Algo))]
        [InlineData(typeof(AlgoObsariaA70G2.ObsariaA70AlgoG2))]
        [InlineData(typeof(AlgoObsariaA70.ObsariaA70Algo))]
        public void A70DriversAskForTheDeviceStateOnlyInSecureJobs(Type driverType)
        {
            // With no job and no state set, the default job reports the missing Device State.
            // Naming a state, or choosing DataProgramming, leaves no error, so the empty string
            // comes back.
            Assert.Contains("Device State", Validate(driverType, null, null));
            Assert.Equal(string.Empty, Validate(driverType, null, "ConfigureState"));
            Assert.Equal(string.Empty, Validate(driverType, "DataProgramming", null));
        }

        [Fact]
        public void SyreraRangesMustLeaveTheDeviceCertificateAloneAndEachNeedAnObjectType()
        {
            var driver = new AlgoObsariaA71Syrera.ObsariaA71AlgoSyrera();
            driver.Init();
            // The range at 0 lies in the area the check reserves for the device identity
            // certificate, and the range at 1024 has length 0. With two ranges and ObjectType "9",
            // the test also expects the error about a range that has no matching Object Type
            // setting.
            driver.MemoryRanges.Add(new MemoryRange(0, 16));
            driver.MemoryRanges.Add(new MemoryRange(1024, 0));
            driver.CertificatesAndDataMemoryRegion.ObjectType = "9";

            var errors = new Collection<DriverValidationError>();
            // Validate returns true when it has added errors, so true here means the settings are
            // refused.
            Assert.True(driver.Validate(ref errors));
            Assert.Contains(errors, e => e.Message.Contains("reserved for Device Identity Certificate"));
            Assert.Contains(errors, e => e.Message.Contains("length different than 0"));
            Assert.Contains(errors, e => e.Message.Contains("corresponding setting in 'Object Type'"));

            // A single 16-byte range at 1024 stays clear of the certificate area and has a length,
            // so those two errors must be gone. The object-type error is not checked here and may
            // remain.
            driver.MemoryRanges.Clear();
            driver.MemoryRanges.Add(new MemoryRange(1024, 16));
            errors.Clear();
            driver.Validate(ref errors);
            Assert.DoesNotContain(errors, e => e.Message.Contains("Device Identity Certificate.") || e.Message.Contains("length different than 0"));
        }

        /// <summary>
        /// A null job or state leaves the driver's own default. The result is each error joined
        /// with "; ", and it is empty when validation adds no error.
        /// </summary>
        private static string Validate(Type driverType, string job, string deviceState)
        {
            var driver = (BasicI2CAlgo)Activator.CreateInstance(driverType);
            if (job != null)
            {
                // The name is parsed against the enum type of the driver's current JobProcessEnum
                // value, so the same text works whatever job enum a driver uses.
                driver.JobProcessEnum = (Enum)Enum.Parse(driver.JobProcessEnum.GetType(), job);
            }
            if (deviceState != null)
            {
                // GetProperty returns null for a driver without DeviceStateSelection, so only
                // drivers that have it may be given a state. The value is parsed to the property's
                // own enum type.
                var property = driverType.GetProperty("DeviceStateSelection");
                property.SetValue(driver, Enum.Parse(property.PropertyType, deviceState));
            }
            driver.Init();

            var errors = new Collection<DriverValidationError>();
            bool failed = driver.Validate(ref errors);
            // The returned flag must be true exactly when at least one error was added.
            Assert.Equal(failed, errors.Count > 0);
            return string.Join("; ", errors);
        }
    }
}
