/*
 * Supplies the image for a recently played entry in one-way binding. The entry's JPEG thumbnail is
 * opened from isolated storage on a background task and decoded, and the recent tile icon is shown
 * when none loads. Unlike IconConverter, it does no extension check, so folders and odd names also
 * get a thumbnail lookup.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace PhoneDirect3DXamlAppInterop
{
    public class RecentIconConverter : IValueConverter
    {
        public object Convert (object value, Type targettype, object parameter, CultureInfo culture)
        {
            var name = (string) value;

            BitmapSource image = null;
            try
            {
                // Looks for name + "1.jpg", so "a.gba" becomes "a.gba1.jpg"; any exception from
                // loading or decoding falls through to the fallback icon.
                image = AsyncHelpers.RunSync(() => FetchImage(name + "1.jpg"));
            }
            catch (Exception)
            {
                image = null;
            }
            if (image != null)
            {
                return image;
            }
            return new BitmapImage(new Uri("/assets/tiles/recent.png", UriKind.RelativeOrAbsolute));
        }

        private Task<Stream> LoadImageAsync(string filename)
        {
            // Runs the existence check and the open on a task; a null name, a missing file or any
            // of the caught exceptions yields a null stream rather than an error.
            return Task.Factory.StartNew(delegate
            {
                Stream result = null;
                try
                {
                    if (filename == null)
                    {
                        return result;
                    }
                    using (IsolatedStorageFile userStoreForApplication = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (userStoreForApplication.FileExists(filename))
                        {
                            result = userStoreForApplication.OpenFile(filename, FileMode.Open, FileAccess.Read);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (IsolatedStorageException)
                {
                }
                catch (AccessViolationException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                return result;
            });
        }

        public async Task<BitmapSource> FetchImage (string filename)
        {
            BitmapImage image = null;
            Stream stream = await LoadImageAsync(filename);
            try
            {
                // A null stream means no thumbnail: the method returns null without creating a
                // BitmapImage. The stream is disposed in finally after SetSource reads it.
                if (stream != null)
                {
                    image = new BitmapImage();
                    image.SetSource(stream);
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            return image;
        }

        /// <summary>
        /// Only one-way conversion is supported.
        /// </summary>
        public object ConvertBack (object value, Type targettype, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
