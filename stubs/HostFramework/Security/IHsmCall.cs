// Stand-in for the host's HSM service (DataIO.Security): the calls a driver makes to the
// hardware security module behind the host.
namespace DataIO.Security
{
    /// <summary>
    /// The HSM operations the host offers drivers; keys are named by handle.
    /// </summary>
    public interface IHsmCall
    {
        byte[] GetRandom(int length);

        /// <summary>
        /// Generates a key pair; [0] is the public key's handle, [1] the private key's.
        /// </summary>
        string[] GenerateKeyPair(string mechanism, string publicTemplateKey, string privateTemplateKey);

        /// <summary>
        /// The DER value of the object a handle names.
        /// </summary>
        byte[] GetDataObject(string handle);

        /// <summary>
        /// Fills a certificate template and gives the to-be-signed certificate.
        /// </summary>
        byte[] UpdateCertificate(byte[] template, byte[] signingCertificate, byte[] privateKey, byte[] publicKey, string subjectCommonName,
            byte[] serialNumber, string startDate, string endDate, string subjectAltName, string signatureAlgorithm);

        byte[] Sign(string mechanism, string keyHandle, byte[] data);

        byte[] MergeCertificateSignature(byte[] certificate, byte[] signature, string signatureOid);
    }
}
