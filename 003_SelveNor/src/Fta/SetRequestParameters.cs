/*
 * Holds the authorization flag and request type that SetRequest applies.
 */
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    public struct SetRequestParameters
    {
        public bool AuthenticateRequest { get; set; }

        public RequestType RequestType { get; set; }
    }
}
