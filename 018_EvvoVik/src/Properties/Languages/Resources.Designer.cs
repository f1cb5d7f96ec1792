namespace EvvoVik.Properties.Languages {
    
    
    /// <summary>
    ///   The account views' strings (Resources.resx beside it).
    /// </summary>
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EvvoVik.Properties.Languages.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string HttpCannotConnection {
            get {
                return ResourceManager.GetString("HttpCannotConnection", resourceCulture);
            }
        }

        public static string SystemTimeError {
            get {
                return ResourceManager.GetString("SystemTimeError", resourceCulture);
            }
        }

        public static string UnkownError {
            get {
                return ResourceManager.GetString("UnkownError", resourceCulture);
            }
        }
    }
}
