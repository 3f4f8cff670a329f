namespace Weltevik.Moss2007.ContentCopySolution.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Weltevik.Moss2007.ContentCopySolution.Properties.Settings defaultInstance = ((Weltevik.Moss2007.ContentCopySolution.Properties.Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Weltevik.Moss2007.ContentCopySolution.Properties.Settings())));
        
        public static Weltevik.Moss2007.ContentCopySolution.Properties.Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://listserver.example/_vti_bin/Lists.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Weltevik_Moss2007_ContentCopySolution_SPWSLists_Lists {
            get {
                return ((string)(this["Weltevik_Moss2007_ContentCopySolution_SPWSLists_Lists"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://listserver.example/_vti_bin/Lists.asmx")]
        public string Weltevik_Wss3_ContentCopySolution_SPWSLists_Lists {
            get {
                return ((string)(this["Weltevik_Wss3_ContentCopySolution_SPWSLists_Lists"]));
            }
        }
    }
}
