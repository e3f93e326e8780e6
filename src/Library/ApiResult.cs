/*
 * Carries an API call's outcome: a success flag and error text.
 */
namespace PriraTor.Connectors.Xero.Library
{
    public class ApiResult
    {
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
    }
}
