/*
 * Builds identifier strings from three parts in order: the application name, the current UTC time
 * as month, day, hour, minute and second digits, and a two-digit uppercase hexadecimal random
 * number.
 */
using System;
using System.Globalization;

namespace MelroVan.Framework.Core.Exceptions
{
    public class TicketManager
    {
        private static readonly Random Rnd = new Random();
        private readonly string applicationName;

        public TicketManager(string applicationName)
        {
            this.applicationName = applicationName;
        }

        public string Next()
        {
            return GetNextTicket();
        }

        private string GetNextTicket()
        {
            var utcNow = DateTime.UtcNow;
            var appName = applicationName.ToString(CultureInfo.InvariantCulture);
            // The upper bound 255 is exclusive, so the suffix ranges from "00" to "FE". A draw of
            // 10 becomes "0A".
            var rnd = Rnd.Next(0, 255).ToString("X2");
            var datetime = $"{utcNow:MMddHHmmss}";

            return appName + datetime + rnd;
        }
    }
}
