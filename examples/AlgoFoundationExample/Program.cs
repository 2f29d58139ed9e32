/*
 * Builds the PKCS#11 attribute template named by the first argument and prints each attribute. It
 * then resolves a CKM mechanism and a ManufacturerList entry, using defaults when the second or
 * third argument is missing. BuildTemplate maps the name onto an AlgoUseCaseTemplates call, and
 * Describe turns each attribute into text. The three lookups run in order and share no state. Exit
 * codes are 2 for missing arguments, 1 for an unknown template or manufacturer and 0 when all
 * three were printed.
 */
using System;
using System.Collections.Generic;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace AlgoFoundationExample
{
    /// <summary>
    /// Prints the PKCS#11 template AlgoUseCaseTemplates builds for a template name, the mechanism
    /// AlgoUseCaseMechanisms gives for a CKM name and a ManufacturerList entry.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the template name is required; with no arguments nothing is built and the usage
            // line is printed.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: AlgoFoundationExample.exe TEMPLATE_NAME [CKM_NAME] [Manufacturer]");
                return 2;
            }

            string templateName = args[0];
            List<IObjectAttribute> template = BuildTemplate(new AlgoUseCaseTemplates(), templateName);
            if (template == null)
            {
                Console.WriteLine("{0}: no template of that name", templateName);
                return 1;
            }

            Console.WriteLine("{0}:", templateName);
            foreach (IObjectAttribute attribute in template)
            {
                // IObjectAttribute.Type is a ulong, so it is narrowed to uint before the cast to
                // CKA; this prints the attribute's enum name rather than its number.
                Console.WriteLine("  {0} = {1}", (CKA)(uint)attribute.Type, Describe(attribute));
            }

            // The CKM name must match a CKM member name as spelled, because Enum.Parse is called
            // without ignoring case.
            string ckmName = args.Length > 1 ? args[1] : AlgoUseCaseMechanisms.CKM_ECDSA_SHA256;
            IMechanism mechanism = new AlgoUseCaseMechanisms().GetMechanismObject((CKM)Enum.Parse(typeof(CKM), ckmName));
            // The mechanism type is printed both as a CKM name and as raw hex. This shows which
            // mechanism GetMechanismObject actually returned for the requested name.
            Console.WriteLine("mechanism {0}: type 0x{1:X}", (CKM)(uint)mechanism.Type, mechanism.Type);

            string manufacturerName = args.Length > 2 ? args[2] : "Obsaria";
            // The manufacturer is found by reflection, so the argument must match a public
            // property name of ManufacturerList exactly; a wrong name yields null.
            var property = typeof(ManufacturerList).GetProperty(manufacturerName);
            if (property == null)
            {
                Console.WriteLine("manufacturer {0}: not in ManufacturerList", manufacturerName);
                return 1;
            }

            // Passing null as the target reads the property as a static member of
            // ManufacturerList.
            var manufacturer = (DeviceManufacturer)property.GetValue(null);
            Console.WriteLine("manufacturer {0}: \"{1}\" ({2}), id 0x{3:X}", manufacturerName, manufacturer.DisplayName, manufacturer.ShortCode, manufacturer.Id);
            return 0;
        }

        /// <summary>
        /// Builds the template that a template name stands for, with the arguments the drivers use.
        /// </summary>
        private static List<IObjectAttribute> BuildTemplate(AlgoUseCaseTemplates templates, string name)
        {
            // Any name without a case returns null, and Main then reports it as unknown with exit
            // code 1.
            switch (name)
            {
                case AlgoUseCaseTemplates.ECC256_PRIVATE_SIGNING_KEY_TEMPLATE:
                    return templates.GetEccSigningKeyAttributes(EccCurve.ECC_P_256_CURVE);
                case AlgoUseCaseTemplates.ECDSA_PUBLIC_KEY_256_TEMPLATE:
                    return templates.GetPublicKeyAttributes(EccCurve.ECC_P_256_CURVE);
                case AlgoUseCaseTemplates.ECDSA_PRIVATE_KEY_TEMPLATE:
                    return templates.GetPrivateKeyAttributes();
                case AlgoUseCaseTemplates.ECDSA_PRIVATE_KEY_256_TEMPLATE:
                    return templates.GetPrivateKeyAttributes(EccCurve.ECC_P_256_CURVE, true);
                case AlgoUseCaseTemplates.AES_KEY_TEMPLATE:
                    return templates.GetAesKeyAttributes(0);
                case AlgoUseCaseTemplates.AES_128_KEY_TEMPLATE:
                    return templates.GetAesKeyAttributes(16);
                case AlgoUseCaseTemplates.AES_256_KEY_TEMPLATE:
                    return templates.GetAesKeyAttributes(32);
                case AlgoUseCaseTemplates.RSA_PUBLIC_KEY_TEMPLATE:
                    return templates.GetRsaPublicKeyAttributes();
                case AlgoUseCaseTemplates.RSA_GENERATE_PUBLIC_KEY_TEMPLATE_2048:
                    return templates.GetRsaPublicKeyAttributesGenerate(2048);
                case AlgoUseCaseTemplates.RSA_PRIVATE_KEY_TEMPLATE:
                    return templates.GetRsaPrivateKeyAttributes();
                case AlgoUseCaseTemplates.RSA_PRIVATE_KEY_TEMPLATE_EXTRACTABLE:
                    return templates.GetRsaPrivateKeyAttributes(true);
                default:
                    return null;
            }
        }

        private static string Describe(IObjectAttribute attribute)
        {
            // Attributes are formatted by their expected value type. Class and key type are shown
            // as CKO and CKK names, label and ID as quoted text, and lengths as numbers.
            switch ((CKA)(uint)attribute.Type)
            {
                case CKA.CKA_CLASS:
                    return ((CKO)(uint)attribute.GetValueAsUlong()).ToString();
                case CKA.CKA_KEY_TYPE:
                    return ((CKK)(uint)attribute.GetValueAsUlong()).ToString();
                case CKA.CKA_LABEL:
                case CKA.CKA_ID:
                    return "\"" + attribute.GetValueAsString() + "\"";
                case CKA.CKA_VALUE_LEN:
                case CKA.CKA_MODULUS_BITS:
                    return attribute.GetValueAsUlong().ToString();
                // The public exponent is shown as dash-separated hex bytes, as
                // BitConverter.ToString formats them.
                case CKA.CKA_PUBLIC_EXPONENT:
                    return BitConverter.ToString(attribute.GetValueAsByteArray());
                // Every attribute not listed above is read as a boolean flag.
                default:
                    return attribute.GetValueAsBool().ToString();
            }
        }
    }
}
