// Stand-in for the Portable.Licensing library, written from the project's callers.

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Portable.Licensing.Validation
{
    /// <summary>
    /// Chain of licence checks, run by <see cref="AssertValidLicense"/>:
    /// <c>license.Validate().ExpirationDate().And().Signature(publicKey).AssertValidLicense()</c>.
    /// </summary>
    public class LicenseValidator
    {
        private readonly License license;
        private readonly List<Func<IValidationFailure>> checks = new List<Func<IValidationFailure>>();

        internal LicenseValidator(License license)
        {
            this.license = license;
        }

        /// <summary>
        /// Adds the check that the licence has not expired.
        /// </summary>
        public LicenseValidator ExpirationDate()
        {
            this.checks.Add(() => this.license.Expiration < DateTime.UtcNow
                ? new ValidationFailure("Licensing for this product has expired!", "Your license has expired. Please contact the vendor to renew it.")
                : null);
            return this;
        }

        /// <summary>
        /// Joins two checks; all added checks are run.
        /// </summary>
        public LicenseValidator And()
        {
            return this;
        }

        /// <summary>
        /// Adds the check that the licence carries a valid ECDSA-SHA512 signature (DER r, s) made for
        /// the given base64 SubjectPublicKeyInfo, over the UTF-8 of the licence element without its
        /// Signature element, written without formatting. A missing or unreadable signature fails.
        /// </summary>
        public LicenseValidator Signature(string publicKey)
        {
            this.checks.Add(() => VerifySignature(this.license.Xml, publicKey)
                ? null
                : new ValidationFailure("License signature validation error!", "The license signature and data do not match. This usually happens when a license file is corrupted or has been altered."));
            return this;
        }

        /// <summary>
        /// Runs the added checks and returns their failures; none means the licence is valid.
        /// </summary>
        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            var failures = new List<IValidationFailure>();
            foreach (Func<IValidationFailure> check in this.checks)
            {
                IValidationFailure failure = check();
                if (failure != null)
                {
                    failures.Add(failure);
                }
            }

            return failures;
        }

        private static bool VerifySignature(XElement xml, string publicKey)
        {
            string signature = xml.Element("Signature")?.Value;
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(publicKey))
            {
                return false;
            }

            // Any error reading the key or the signature counts as a failed check.
            try
            {
                var signed = new XElement(xml);
                signed.Element("Signature").Remove();
                byte[] data = Encoding.UTF8.GetBytes(signed.ToString(SaveOptions.DisableFormatting));

                AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
                ISigner signer = SignerUtilities.GetSigner(X9ObjectIdentifiers.ECDsaWithSha512.Id);
                signer.Init(false, key);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature.Trim()));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
