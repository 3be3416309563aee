namespace BraraVikCti.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.1.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("BraraVikTapiAsterisk, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")]
        public string TapiProviderAssemblyFullName {
            get {
                return ((string)(this["TapiProviderAssemblyFullName"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("BraraVikTapiAsterisk.TapiAsteriskProvider")]
        public string TapiProviderTypeName {
            get {
                return ((string)(this["TapiProviderTypeName"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LyncProvider, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")]
        public string LyncProviderAssemblyFullName {
            get {
                return ((string)(this["LyncProviderAssemblyFullName"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LyncProvider.LyncProvider")]
        public string LyncProviderTypeName {
            get {
                return ((string)(this["LyncProviderTypeName"]));
            }
        }
    }
}
