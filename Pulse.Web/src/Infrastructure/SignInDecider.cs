/*
 * Declares the value sets for sign-in decisions: how a request arrived, how an account check
 * ended, what an automatic or probing sign-in answers, and whether a session still holds.
 */
namespace Pulse.Web.Infrastructure
{
    public enum RequestKind
    {
        AppFetch,

        Navigation,

        Embedded,

        Other,
    }

    public enum AccountVerdict
    {
        Ok,
        Rejected,
        Unavailable,
    }

    public enum AutoAnswer
    {
        Forbidden,
        HasSession,
        Off,
        SignedOut,
        BadGrant,
        Account,
        Proceed,
    }

    /// <summary>
    /// Unlike AutoAnswer, this set adds Challenge and has no HasSession or BadGrant.
    /// </summary>
    public enum ProbeAnswer
    {
        Forbidden,
        Off,
        SignedOut,
        Challenge,
        Account,
        Proceed,
    }

    public enum SessionVerdict
    {
        Valid,
        Expired,
        PastAbsolute,
        Revoked,
        Malformed,
    }
}
