/*
 * Turns a registration key string into a registered or unregistered state: setting Key runs
 * CheckKey, which AES-decrypts the Base64 key, reads name=value lines for product, version and
 * licensee, and compares the key's version with the running version from EqVersionInfo.
 * IsRegistered reports the result of the last Key assignment.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Represents registration information for the component. 
    /// </summary>
    public static class License
    {
        private static string _key = "";
        private static bool _isRegistered = false;
        private static string _registeredTo;

        private static string _product;
        private static string _version;

        /// <summary>
        /// Key and IV bytes handed to CreateDecryptor; a key string only decrypts if it was
        /// encrypted with this same pair.
        /// </summary>
        private static readonly byte[] skb = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
        private static readonly byte[] ivb = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER!!");

        /// <summary>
        /// Contains registration key for the component.
        /// </summary>
        public static string Key
        {
            get => _key;
            set
            {
                _key = value;
                // Registration is re-evaluated on every assignment, so IsRegistered always
                // reflects the latest key.
                CheckKey();
            }
        }

        private static void CheckKey()
        {
            // All derived fields are reset first so an empty or invalid key cannot keep values
            // from a previous key.
            _isRegistered = false;
            _registeredTo = "";

            _product = "";
            _version = "";

            if (!string.IsNullOrEmpty(_key))
            {
                string value = DecryptString(_key);

                // Decrypted text holds name=value lines: p is the product, v the version, and lu
                // the licensee; other names are ignored.
                string[] lines = value.Split('\n');
                foreach (string line in lines)
                {
                    if (line.SplitBy('=', out string name, out string val))
                    {
                        if (name == "p")
                            _product = val;
                        else if (name == "v")
                            _version = val;
                        else if (name == "lu")
                            _registeredTo = val;
                    }
                }
            }

            // An empty version splits into one empty part, so TryParse leaves both numbers at 0;
            // for "3.5" major is 3 and minor is 5.
            var versions = _version.Split('.');
            int version_major = 0, version_minor = 0;
            if (versions.Length > 0)
            {
                int.TryParse(versions[0], out version_major);
                if (versions.Length > 1)
                    int.TryParse(versions[1], out version_minor);
            }
                
            int current_major = EqVersionInfo.MajorNum;
            int current_minor = EqVersionInfo.MinorNum;

            // For example, with current version 3.4, key version 3.5 or 4.0 registers and 3.3 does
            // not; a missing lu line never registers.
            _isRegistered = !string.IsNullOrEmpty(_registeredTo) && 
                (version_major > current_major || (version_major == current_major && version_minor >= current_minor));
        }

        /// <summary>
        /// Returns true if the component is registered.
        /// </summary>
        public static bool IsRegistered => _isRegistered;

        private static string DecryptString(string coded)
        {
            // CheckKey only calls this for a non-empty key, and a Base64 or decryption exception
            // propagates out of the Key setter.
            if (String.IsNullOrEmpty(coded))
                throw new ArgumentNullException("coded");

            byte[] Encrypted = Convert.FromBase64String(coded);

            // Now decrypt the previously encrypted message using the Key as the
            // encryption key and the IV as the encryptiion IV.
            string Decrypted = null;
            using (var algorithm = Aes.Create())
            {
                var transform = algorithm.CreateDecryptor(skb, ivb);
                using (var ms = new MemoryStream(Encrypted))
                using (var cryptoStream = new CryptoStream(ms, transform, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cryptoStream))
                {
                    Decrypted = sr.ReadToEnd();
                }
            }
            return Decrypted;
        }

    }
}
