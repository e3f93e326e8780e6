// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the answer of one API call (status, headers,
// data or the server's error message). Written for this project; not Xero's code.
using System.Collections.Generic;
using System.Net;

namespace Xero.NetStandard.OAuth2.Client
{
    public interface IApiResponse
    {
        HttpStatusCode StatusCode { get; }

        /// <summary>Response and content headers, names compared case-insensitively.</summary>
        IDictionary<string, IList<string>> Headers { get; }

        /// <summary>The server's error message when the call failed.</summary>
        string ErrorText { get; }
    }

    public class ApiResponse<T> : IApiResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public IDictionary<string, IList<string>> Headers { get; set; }

        public string ErrorText { get; set; }

        /// <summary>The deserialised body of a successful call.</summary>
        public T Data { get; set; }
    }
}
