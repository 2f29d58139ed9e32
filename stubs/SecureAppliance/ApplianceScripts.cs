// Stand-in for the Secure Appliance's product scripts, which the host runs on a driver's behalf
// ("guardian-script-call"), and for its certificate serial numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

namespace SecureAppliance
{
    /// <summary>
    /// The script calls. Flags = {"context": n, "flags": [alloc, free, production]}, data =
    /// ASCII {"script": name, "args": [...]}; the answer is the call's context as 4 bytes
    /// little-endian, then ASCII {"kwargs": {...}}. A context is allocated when alloc is set and
    /// dropped when free is set; an unknown context is taken as it is. The scripts:
    /// <list type="bullet">
    /// <item>get_properties: Signing, RootCAKeyA, RootCAKeyB (when the product hands it out) and
    /// AdminKey, hexadecimal X‖Y; for A70 parts UseFactoryTls0, TlsPub0/TlsPriv0, TlsPub1/TlsPriv1,
    /// UseFactoryWrapKey, Wrapping and AesKey0-9 as the product has them.</item>
    /// <item>program, args [serial hex, device public key X‖Y hex]: Cert (and Certificate0), a
    /// device certificate for that key with that serial number, in hexadecimal, and Certificate1
    /// for a product with TLS key pair 1.</item>
    /// <item>verify, args [certificate hex]: Verified, true when the device CA issued it; with three
    /// arguments see ApplianceHostServices.</item>
    /// </list>
    /// </summary>
    public partial class Appliance
    {
        /// <summary>The context of a call that has none.</summary>
        private const uint NoContext = 0xFFFF;

        /// <summary>Length of the serial numbers the appliance hands out.</summary>
        private const int SerialNumberLength = 20;

        private readonly HashSet<uint> contexts = new HashSet<uint>();
        private uint lastContext;

        /// <summary>
        /// A fresh positive serial number of SerialNumberLength bytes.
        /// </summary>
        private static byte[] NewSerialNumber()
        {
            return RandomSerial(SerialNumberLength);
        }

        /// <summary>
        /// A random positive serial number of exactly length bytes.
        /// </summary>
        private static byte[] RandomSerial(int length)
        {
            var serial = new byte[length];
            new SecureRandom().NextBytes(serial);
            serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
            return serial;
        }

        /// <summary>
        /// Runs one script call; see the class summary.
        /// </summary>
        private byte[] ScriptCall(int dutId, string flags, byte[] data)
        {
            JObject call = JObject.Parse(flags);
            JObject script = JObject.Parse(Encoding.ASCII.GetString(data));
            uint context = (uint)call["context"];
            bool[] callFlags = call["flags"].ToObject<bool[]>();
            if (callFlags[0])
            {
                do
                {
                    lastContext++;
                }
                while (lastContext == NoContext || contexts.Contains(lastContext));

                context = lastContext;
                contexts.Add(context);
            }

            string[] args = script["args"] == null ? new string[0] : script["args"].ToObject<string[]>();
            JObject kwargs;
            switch ((string)script["script"])
            {
                case "get_properties":
                    kwargs = ScriptProperties();
                    break;
                case "program":
                    kwargs = ScriptProgram(Hex.Decode(args[0]), Hex.Decode(args[1]));
                    break;
                case "verify":
                    bool verified = args.Length == 3 ? VerifyScript(args) : Answer(() => VerifyCertificate(Hex.Decode(args[0])))[0] != 0;
                    kwargs = new JObject { ["Verified"] = verified };
                    break;
                default:
                    throw new NotSupportedException(string.Format("Dut {0}: the Secure Appliance has no script '{1}'", dutId, script["script"]));
            }

            if (callFlags[1])
            {
                contexts.Remove(context);
            }

            byte[] answer = Encoding.ASCII.GetBytes(new JObject { ["kwargs"] = kwargs }.ToString(Newtonsoft.Json.Formatting.None));
            return BitConverter.GetBytes(context).Concat(answer).ToArray();
        }

        /// <summary>
        /// The certificates of the program script for a device public key X‖Y: Cert and
        /// Certificate0 with the given serial number, and Certificate1, with a serial number of its
        /// own, when the product has TLS key pair 1.
        /// </summary>
        private JObject ScriptProgram(byte[] serial, byte[] publicKey)
        {
            string certificate = Hex.ToHexString(CreateCertificate(publicKey, serial)).ToUpperInvariant();
            var kwargs = new JObject { ["Cert"] = certificate, ["Certificate0"] = certificate };
            if (settings.TlsPrivateKey1 != null)
            {
                kwargs["Certificate1"] = Hex.ToHexString(CreateCertificate(publicKey, NewSerialNumber())).ToUpperInvariant();
            }

            return kwargs;
        }

        /// <summary>
        /// The product's keys as the get_properties script gives them; the A70 choices only as far
        /// as the product makes them.
        /// </summary>
        private JObject ScriptProperties()
        {
            var kwargs = new JObject
            {
                ["Signing"] = settings.OemSigningPublicKey,
                ["RootCAKeyA"] = settings.RootCaPublicKeyA,
                ["AdminKey"] = settings.AdminPublicKey,
            };
            if (settings.RootCaPublicKeyBProvided)
            {
                kwargs["RootCAKeyB"] = settings.RootCaPublicKeyB;
            }

            if (settings.UseFactoryTls0)
            {
                kwargs["UseFactoryTls0"] = true;
            }

            string[] tlsKeys = { settings.TlsPrivateKey0, settings.TlsPrivateKey1 };
            for (int i = 0; i < tlsKeys.Length; i++)
            {
                if (tlsKeys[i] != null)
                {
                    kwargs["TlsPub" + i] = ProductSettings.PublicKey(tlsKeys[i]);
                    kwargs["TlsPriv" + i] = tlsKeys[i];
                }
            }

            if (settings.UseFactoryWrapKey)
            {
                kwargs["UseFactoryWrapKey"] = true;
            }

            if (settings.WrappingKey != null)
            {
                kwargs["Wrapping"] = settings.WrappingKey;
            }

            for (int i = 0; i < settings.AesKeys.Length; i++)
            {
                kwargs["AesKey" + i] = settings.AesKeys[i];
            }

            return kwargs;
        }
    }
}
