/*
 * Defines the exceptions the Api class throws for an unparseable email, a domain the connection
 * service rejects, and a response body it cannot read, which it keeps for inspection.
 */
using System;

namespace Pulse.Web.Exceptions
{
    public class InvalidEmailAddressException : Exception
    {
        internal InvalidEmailAddressException()
            : base("Invalid email address.")
        { }
    }

    public class MalformedApiResponseException : Exception
    {
        public string ResponseBody { get; }

        public MalformedApiResponseException(string message, string responseBody, Exception innerException)
            : base(message, innerException)
        {
            ResponseBody = responseBody;
        }
    }

    /// <summary>
    /// Uses the same message text as InvalidEmailAddressException, so both read alike when shown.
    /// </summary>
    public class UnrecognisedDomainException : Exception
    {
        internal UnrecognisedDomainException()
            : base("Invalid email address.")
        { }
    }
}
