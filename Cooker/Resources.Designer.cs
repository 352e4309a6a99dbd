namespace Cooker {
    using System.Globalization;
    using System.Reflection;
    using System.Resources;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cooker.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string jsc_alias {
            get {
                return ResourceManager.GetString("jsc_alias", resourceCulture);
            }
        }
        
        internal static string jsc_existsid {
            get {
                return ResourceManager.GetString("jsc_existsid", resourceCulture);
            }
        }
        
        internal static string jsc_setdata {
            get {
                return ResourceManager.GetString("jsc_setdata", resourceCulture);
            }
        }
        
        internal static string jsc_setjs {
            get {
                return ResourceManager.GetString("jsc_setjs", resourceCulture);
            }
        }
        
        internal static string jsc_setsrc {
            get {
                return ResourceManager.GetString("jsc_setsrc", resourceCulture);
            }
        }
    }
}
