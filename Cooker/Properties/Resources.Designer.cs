namespace Cooker.Properties {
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cooker.Properties.Resources", typeof(Resources).Assembly);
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
        
        internal static string EdgeRuntime {
            get {
                return ResourceManager.GetString("EdgeRuntime", resourceCulture);
            }
        }
        
        internal static string EdgeUrl {
            get {
                return ResourceManager.GetString("EdgeUrl", resourceCulture);
            }
        }
        
        internal static string JSExternal {
            get {
                return ResourceManager.GetString("JSExternal", resourceCulture);
            }
        }
        
        internal static string JSStorage {
            get {
                return ResourceManager.GetString("JSStorage", resourceCulture);
            }
        }
        
        internal static string JSNoticeToken {
            get {
                return ResourceManager.GetString("JSNoticeToken", resourceCulture);
            }
        }
        
        internal static string JSSetDataToken {
            get {
                return ResourceManager.GetString("JSSetDataToken", resourceCulture);
            }
        }
        
        internal static string JSGetDataToken {
            get {
                return ResourceManager.GetString("JSGetDataToken", resourceCulture);
            }
        }
        
        internal static string JSWriteToken {
            get {
                return ResourceManager.GetString("JSWriteToken", resourceCulture);
            }
        }
        
        internal static string JSReadToken {
            get {
                return ResourceManager.GetString("JSReadToken", resourceCulture);
            }
        }
        
        internal static string JSWrite {
            get {
                return ResourceManager.GetString("JSWrite", resourceCulture);
            }
        }
        
        internal static string JSRead {
            get {
                return ResourceManager.GetString("JSRead", resourceCulture);
            }
        }
    }
}
