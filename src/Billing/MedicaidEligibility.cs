namespace Billing
{
    public class MedicaidEligibility
    {
        // the uid of a member's eligibility page for a date
        public static string MakeUID(string member, System.DateTime date)
        {
            return member + "_" + date.ToString("yyyyMMdd");
        }
    }
}
