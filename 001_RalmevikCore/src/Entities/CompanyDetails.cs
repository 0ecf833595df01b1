/*
 * Holds an email, a license key and a company name as plain settable strings.
 */
namespace Ralmevik.Core.Entities
{
    public class CompanyDetails
    {
        public string email { get; set; }
        public string licenseKey { get; set; }
        public string companyName { get; set; }
    }
}
