using System;

namespace SelveNor.HttpHelpers
{
    ///<summary>
    ///describe service to support https protocol configuration
    ///</summary>
    public interface IHttpsConfigurationService
    {
        /// <summary>
        /// Checks ssl requirement for current Uri
        /// </summary>
        bool CheckHttpsRequestUri(Uri uri);

        ///<summary>
        ///Enables SSL verification for server-side connection protocol
        ///</summary>
        void EnableSSL(Uri verificationUri);
    }
}
