namespace SelveNor.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        ///   How long Program.Main waits for the start-up work on the background thread.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:02:00")]
        public global::System.TimeSpan AgentInitializationTimeout {
            get {
                return ((global::System.TimeSpan)(this["AgentInitializationTimeout"]));
            }
        }
        
        /// <summary>
        ///   The program that runs the folder sync process (CliInstanceManager).
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("dotnet")]
        public string CliCommand {
            get {
                return ((string)(this["CliCommand"]));
            }
        }
        
        /// <summary>
        ///   The folder sync process, relative to the agent's folder.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("../../../005_SelveNor/SelveNor.RemoteDisk.Sync/bin/Debug/SelveNor.RemoteDisk.Sync.dll")]
        public string CliPath {
            get {
                return ((string)(this["CliPath"]));
            }
        }
    }
}
