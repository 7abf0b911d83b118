namespace Resto.Front.Api.LogisticsConnectorPlugin.Localization {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл ресурса .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class UIResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal UIResources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resto.Front.Api.LogisticsConnectorPlugin.Localization.UIResources", typeof(UIResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string CancelRideFailedFormat {
            get {
                return ResourceManager.GetString("CancelRideFailedFormat", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string CreateRideFailedFormat {
            get {
                return ResourceManager.GetString("CreateRideFailedFormat", resourceCulture);
            }
        }
        
        public static string CreateRideFailedReasonFormat {
            get {
                return ResourceManager.GetString("CreateRideFailedReasonFormat", resourceCulture);
            }
        }
        
        public static string EstimatingFailed {
            get {
                return ResourceManager.GetString("EstimatingFailed", resourceCulture);
            }
        }
        
        public static string OneSyncBannerText {
            get {
                return ResourceManager.GetString("OneSyncBannerText", resourceCulture);
            }
        }
        
        public static string OneSyncInstruction {
            get {
                return ResourceManager.GetString("OneSyncInstruction", resourceCulture);
            }
        }
        
        public static string OneSyncInstructionTitle {
            get {
                return ResourceManager.GetString("OneSyncInstructionTitle", resourceCulture);
            }
        }
        
        public static string PerformerNotFound {
            get {
                return ResourceManager.GetString("PerformerNotFound", resourceCulture);
            }
        }
        
        public static string PhoneExtensionFormat {
            get {
                return ResourceManager.GetString("PhoneExtensionFormat", resourceCulture);
            }
        }
        
        public static string RideCancelledByOneSyncFormat {
            get {
                return ResourceManager.GetString("RideCancelledByOneSyncFormat", resourceCulture);
            }
        }
        
        public static string RideCancelledByOperatorFormat {
            get {
                return ResourceManager.GetString("RideCancelledByOperatorFormat", resourceCulture);
            }
        }
        
        public static string RideCancelledProblem {
            get {
                return ResourceManager.GetString("RideCancelledProblem", resourceCulture);
            }
        }
    }
}
