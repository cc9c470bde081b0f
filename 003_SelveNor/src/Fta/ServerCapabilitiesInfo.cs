/*
 * Carries what a server reports about itself: two flags, web and SAML sign-in and sign-out URLs, a
 * message and a ServerSAML value, with no behavior of its own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global
namespace SelveNor.Fta
{
    public struct ServerCapabilitiesInfo
    {
        /// <summary>
        /// A default instance has both flags false and every reference null.
        /// </summary>
        public Boolean Supported { get; set; }
        public Boolean ApiEnabled { get; set; }
        [MaybeNull]
        public String WebAuthUrl { get; set; }
        [MaybeNull]
        public String WebLogoutUrl { get; set; }
        [MaybeNull]
        public String SamlAuthUrl { get; set; }
        [MaybeNull]
        public String SamlLogoutUrl { get; set; }
        [MaybeNull]
        public String Message { get; set; }
        [MaybeNull]
        public ServerSAML SAML { get; set; }
    }
}
