/*
 * Checks the key templates, mechanisms and manufacturer entries of AlgoFoundation. Each attribute
 * list is turned into a dictionary keyed by its CKA type, so a single attribute can be read
 * directly or shown to be absent. The mechanism test checks that a mechanism is built from a CKM
 * value, and the last test reads two manufacturer entries.
 */
using System;
using System.Linq;
using AlgoFoundation;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace Security.Tests
{
    public class AlgoFoundationTests
    {
        [Fact]
        public void PrivateKeyTemplatesDifferByExtractability()
        {
            var templates = new AlgoUseCaseTemplates();

            // The default private-key template is the sealed one. It is sensitive, has no
            // CKA_EXTRACTABLE or CKA_ID attribute, and carries the curve name ECC_P_256_CURVE as
            // its label. ToDictionary throws on a repeated key, so building the dictionary also
            // proves that no attribute type appears twice.
            var sealedKey = templates.GetPrivateKeyAttributes().ToDictionary(a => (CKA)(uint)a.Type);
            // Passing true and the id "7" gives the extractable template, which adds
            // CKA_EXTRACTABLE and CKA_ID and clears CKA_SENSITIVE. Both templates can still sign.
            var extractable = templates.GetPrivateKeyAttributes(EccCurve.ECC_P_256_CURVE, true, "7").ToDictionary(a => (CKA)(uint)a.Type);

            Assert.True(sealedKey[CKA.CKA_SENSITIVE].GetValueAsBool());
            Assert.False(sealedKey.ContainsKey(CKA.CKA_EXTRACTABLE));
            Assert.False(sealedKey.ContainsKey(CKA.CKA_ID));
            Assert.False(extractable[CKA.CKA_SENSITIVE].GetValueAsBool());
            Assert.True(extractable[CKA.CKA_EXTRACTABLE].GetValueAsBool());
            Assert.Equal("7", extractable[CKA.CKA_ID].GetValueAsString());
            Assert.Equal(EccCurve.ECC_P_256_CURVE, sealedKey[CKA.CKA_LABEL].GetValueAsString());
            Assert.True(sealedKey[CKA.CKA_SIGN].GetValueAsBool() && extractable[CKA.CKA_SIGN].GetValueAsBool());
        }

        [Fact]
        public void RsaAndAesTemplatesAddOnlyWhatIsAsked()
        {
            var templates = new AlgoUseCaseTemplates();

            // Generating a key puts the bit count, here 2048, and the exponent bytes 01 00 01
            // (65537) in the template. The import template leaves the bit count out.
            var generate = templates.GetRsaPublicKeyAttributesGenerate(2048).ToDictionary(a => (CKA)(uint)a.Type);
            var import = templates.GetRsaPublicKeyAttributes().Select(a => (CKA)(uint)a.Type).ToList();

            Assert.Equal(2048UL, generate[CKA.CKA_MODULUS_BITS].GetValueAsUlong());
            Assert.Equal(new byte[] { 1, 0, 1 }, generate[CKA.CKA_PUBLIC_EXPONENT].GetValueAsByteArray());
            Assert.DoesNotContain(CKA.CKA_MODULUS_BITS, import);
            // A length of 0 adds no CKA_VALUE_LEN attribute. A length of 16 adds it with the value
            // 16, and Single also proves that it appears exactly once.
            Assert.DoesNotContain(CKA.CKA_VALUE_LEN, templates.GetAesKeyAttributes(0).Select(a => (CKA)(uint)a.Type));
            Assert.Equal(16UL, templates.GetAesKeyAttributes(16).Single(a => a.Type == (ulong)CKA.CKA_VALUE_LEN).GetValueAsUlong());
        }

        [Fact]
        public void MechanismIsBuiltFromACkmAndOnlyFromACkm()
        {
            var mechanisms = new AlgoUseCaseMechanisms();

            Assert.Equal((ulong)CKM.CKM_ECDSA_SHA256, mechanisms.GetMechanismObject(CKM.CKM_ECDSA_SHA256).Type);
            // An enum that is not a CKM, here an error code, is refused with InvalidCastException
            // instead of being turned into a mechanism.
            Assert.Throws<InvalidCastException>(() => mechanisms.GetMechanismObject(ErrorCodes.DataError));
        }

        [Fact]
        public void ManufacturerEntryCarriesItsWideId()
        {
            // 0x508c needs more than one byte, so Id must hold a value wider than eight bits.
            Assert.Equal(0x508c, ManufacturerList.BarunElectronics.Id);
            Assert.Equal("OBSARIA", ManufacturerList.Obsaria.ShortCode);
        }
    }
}
