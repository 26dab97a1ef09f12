// Stand-in for the Portable.Licensing library, written from the project's callers.

using System;
using System.Globalization;
using System.Xml.Linq;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    /// <summary>
    /// A licence read from XML: a <c>License</c> element with the children Id, Type, Quantity,
    /// Expiration (RFC 1123, UTC), Customer (Name, Company), ProductFeatures (<c>Feature name=…</c>),
    /// LicenseAttributes (<c>Attribute name=…</c>) and Signature (base64). Loading checks nothing;
    /// use <see cref="Validate"/>.
    /// </summary>
    public class License
    {
        private License(XElement xml)
        {
            this.Xml = xml;
        }

        /// <summary>Licence id; empty when absent.</summary>
        public Guid Id { get; private set; }

        /// <summary>Kind of licence.</summary>
        public LicenseType Type { get; private set; }

        /// <summary>Number of licensed users; 0 when absent.</summary>
        public int Quantity { get; private set; }

        /// <summary>Expiry time in UTC; <see cref="DateTime.MaxValue"/> when absent.</summary>
        public DateTime Expiration { get; private set; }

        /// <summary>The licensee; never null.</summary>
        public Customer Customer { get; private set; }

        /// <summary>Licensed features by name; null when the licence has no ProductFeatures element.</summary>
        public LicenseAttributes ProductFeatures { get; private set; }

        /// <summary>Further attributes (e.g. "Server"); null when the licence has no LicenseAttributes element.</summary>
        public LicenseAttributes AdditionalAttributes { get; private set; }

        /// <summary>The licence element as loaded; the signature is checked against it.</summary>
        internal XElement Xml { get; }

        /// <summary>
        /// Reads a licence from its XML. Throws when the text is not XML, the root is not
        /// <c>License</c>, or a value cannot be parsed.
        /// </summary>
        public static License Load(string xml)
        {
            XElement root = XElement.Parse(xml);
            if (root.Name.LocalName != "License")
            {
                throw new FormatException("The root element of a licence must be <License>.");
            }

            string id = Text(root, "Id");
            string type = Text(root, "Type");
            string quantity = Text(root, "Quantity");
            string expiration = Text(root, "Expiration");
            XElement customer = root.Element("Customer");

            return new License(new XElement(root))
            {
                Id = id == null ? Guid.Empty : Guid.Parse(id),
                Type = type == null ? default(LicenseType) : (LicenseType)Enum.Parse(typeof(LicenseType), type, true),
                Quantity = quantity == null ? 0 : int.Parse(quantity, CultureInfo.InvariantCulture),
                Expiration = expiration == null
                    ? DateTime.MaxValue
                    : DateTime.ParseExact(expiration, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                Customer = new Customer
                {
                    Name = customer == null ? null : Text(customer, "Name"),
                    Company = customer == null ? null : Text(customer, "Company")
                },
                ProductFeatures = Attributes(root.Element("ProductFeatures"), "Feature"),
                AdditionalAttributes = Attributes(root.Element("LicenseAttributes"), "Attribute")
            };
        }

        /// <summary>
        /// Starts a chain of checks on this licence.
        /// </summary>
        public LicenseValidator Validate()
        {
            return new LicenseValidator(this);
        }

        private static string Text(XElement parent, string name)
        {
            string value = parent.Element(name)?.Value.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static LicenseAttributes Attributes(XElement parent, string itemName)
        {
            if (parent == null)
            {
                return null;
            }

            var attributes = new LicenseAttributes();
            foreach (XElement item in parent.Elements(itemName))
            {
                string name = (string)item.Attribute("name");
                if (name != null)
                {
                    attributes.Add(name, item.Value);
                }
            }

            return attributes;
        }
    }
}
