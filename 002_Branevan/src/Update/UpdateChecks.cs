/*
 * Checks that a downloaded update blob carries a valid RSA signature, using a public key read from
 * an XML key file in the install folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Branevan.Update
{
    static class UpdateChecks
    {
        const Int32 HASH_SIZE = 256;
        const string PUBLIC_RSA_KEY_FILE = "public.RSA";

        /// <summary>
        /// Treats the last 256 bytes of data as the signature and everything before them as the
        /// signed payload, verified with SHA-1; for example, a 10,256-byte blob yields a
        /// 10,000-byte payload. Data shorter than 256 bytes gives a negative array size and throws.
        /// Errors reading the key file reach the caller, and only a failed verification returns
        /// false.
        /// </summary>
        public static bool CheckSignature(byte[] data)
        {
            // extract signature
            byte[] toBeHashed = new byte[data.Length - UpdateChecks.HASH_SIZE];
            byte[] sigbytes = new byte[UpdateChecks.HASH_SIZE];

            Array.Copy(data, toBeHashed, toBeHashed.Length);
            Array.Copy(data, toBeHashed.Length, sigbytes, 0, sigbytes.Length);

            bool ret = false;

            // check
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                try
                {
                    rsa.FromXmlString(File.ReadAllText(Path.Combine(UpdateControl.INSTALL_LOCATION, UpdateChecks.PUBLIC_RSA_KEY_FILE)));
                    if (rsa.VerifyData(toBeHashed, new SHA1CryptoServiceProvider(), sigbytes))
                        ret = true;
                }
                finally
                {
                    // Keeps the imported key out of the machine's key container store.
                    rsa.PersistKeyInCsp = false;
                }
            }
            return ret;
        }
    }
}
