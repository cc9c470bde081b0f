using System;

namespace SelveNor
{
    ///<summary>
    ///describes service that performs type of application and environment information query
    ///</summary>
    public interface IEnvironmentInformation
    {
        /// <summary>
        /// Gets a value indicating whether current software is standalone instance. 
        /// Standalone instance can control onw imports from <see cref="IUserOptions"/> and other configuration storages.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if standalone instance; otherwise, <see langword="false"/> if it lives under other addon software.
        /// </value>
        bool IsStandAloneApplication { get; }

        /// <summary>
        /// gets or sets whether logging with verbose setting enabled
        /// </summary>
        bool VerboseLoggingEnabled { get; set; }

        ///<summary>
        ///gets or sets if allows invalid ssl certificates
        ///</summary>
        bool AllowInsecureHttps { get; set; }

        ///<summary>
        ///returnsthe name of the currently active application
        ///</summary>
        string AppName { get; }

        /// <summary>
        /// gets a top-level application Window Handle.
        /// </summary>
        IntPtr ActiveWindowHandle { get; }

        /// <summary>
        /// Indicates, that current execution mode is Email client plugin mode
        /// and currenty used automatically,
        /// </summary>
        bool IsEmailClient { get; }

        /// <summary>
        /// Returns name of the email client.
        /// </summary>
        string EmailClientName { get; }

        /// <summary>
        /// Gets the hosted email client version, like 16.0.10339.20026
        /// </summary>
        string EmailClientVersion { get; }

        ///<summary>
        ///return application version as: {0} v {1}
        ///</summary>
        Version AppVersion { get; }

        ///<summary>
        ///return application short version information
        ///</summary>
        string AppVersionInformation { get; }

        /// <summary>
        /// Returns application host id as "{AppName}-{AppVersion}/EmailClient-{Version}".
        /// </summary>
        string HostApplicationOrPluginId { get; }
    }
}
