using PhoneDirect3DXamlAppInterop.Resources;

namespace PhoneDirect3DXamlAppInterop
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        private static AppResources _localizedResources = new AppResources();
        /// <summary>
        /// Instance wrapper lets XAML bindings reach the shared static resources.
        /// </summary>
        public AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
