// Stand-in for the phone app's local folder: .NET's isolated store root for the application.
using System.IO.IsolatedStorage;
using System.Reflection;

namespace PhoneStandIn
{
    internal static class LocalStore
    {
        private static string root;

        internal static string Root
        {
            get
            {
                if (root == null)
                {
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        PropertyInfo property = typeof(IsolatedStorageFile).GetProperty("RootDirectory", BindingFlags.Instance | BindingFlags.NonPublic);
                        root = (string)property.GetValue(store);
                    }
                }
                return root;
            }
        }
    }
}
