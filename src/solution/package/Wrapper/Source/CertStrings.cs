/*
 * Holds one accepted signing certificate as a serial number plus issuer and subject fragments.
 * Matches compares a certificate's serial case-insensitively and requires the stored issuer and
 * company texts to appear inside the given ones.
 */
namespace UpdateWrapper
{
    public struct CertStrings
    {
        public string Serial;
        public string Issuer;
        public string Company;

        public CertStrings(string serial, string issuer, string company)
        {
            Serial = serial.ToLower();
            Issuer = issuer;
            Company = company;
        }

        public bool Matches(string serial, string issuer, string company)
        {
            string serialLower = serial.ToLower();
            if (!Serial.Equals(serialLower))
                return false;
            // These are substring tests, so a stored issuer such as "X CA" matches a full name
            // like "CN=X CA, O=Y, C=US".
            if (!issuer.Contains(Issuer))
                return false;
            if (!company.Contains(Company))
                return false;
            return true;
        }
    }
}
