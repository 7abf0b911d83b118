namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources {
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
    public class LogisticsConnectorLocalResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LogisticsConnectorLocalResource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resto.Front.Api.LogisticsConnectorPlugin.Resources.LogisticsConnectorLocalResource", typeof(LogisticsConnectorLocalResource).Assembly);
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
        
        public static string ExternalCourierOrdersWindowTitle {
            get {
                return ResourceManager.GetString("ExternalCourierOrdersWindowTitle", resourceCulture);
            }
        }
        
        public static string ExternalCourierServices {
            get {
                return ResourceManager.GetString("ExternalCourierServices", resourceCulture);
            }
        }
        
        public static string ExternalCouriersPluginButtonTitle {
            get {
                return ResourceManager.GetString("ExternalCouriersPluginButtonTitle", resourceCulture);
            }
        }
        
        public static string IikoTransportGetEcsListErrorMessage {
            get {
                return ResourceManager.GetString("IikoTransportGetEcsListErrorMessage", resourceCulture);
            }
        }
        
        public static string LoadExternalCourierOrdersErrorMessage {
            get {
                return ResourceManager.GetString("LoadExternalCourierOrdersErrorMessage", resourceCulture);
            }
        }
        
        public static string PriceWarningMessage {
            get {
                return ResourceManager.GetString("PriceWarningMessage", resourceCulture);
            }
        }
    }
}
