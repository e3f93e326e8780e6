/*
 * Extends the outcome with a typed value for calls returning data.
 */
namespace PriraTor.Connectors.Xero.Library
{
    public class ApiResult<T> : ApiResult
    {
        public T Value { get; set; }
    }
}
