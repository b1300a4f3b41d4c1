using System.Windows;
using Microsoft.Phone.Controls;

namespace PhoneDirect3DXamlAppInterop
{
    public partial class App : Application
    {
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Standard XAML initialization
            InitializeComponent();

            // The frame the pages are shown in; the phone navigates it to the start page.
            RootFrame = new PhoneApplicationFrame();
        }
    }
}
