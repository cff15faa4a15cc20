using System.Security.Cryptography;

namespace Redux.Patch
{
    /// <summary>Checks the release signature: RSA, PKCS#1 v1.5 over SHA-256.</summary>
    public static class Signing
    {
        /// <summary>False, not an exception, for a wrong, empty or garbled signature.</summary>
        public static bool Verify(byte[] data, byte[] signature, string publicKeyXml)
        {
            if (data == null || signature == null || signature.Length == 0) return false;
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                try
                {
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException) { return false; }
            }
        }
    }
}
