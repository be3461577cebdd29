/*
 * Maps a URI to a read-only file stream: UriToStream passes the URI's absolute path to GetContent,
 * which joins it onto the folder of the assembly defining Container.
 */
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using System;
using System.IO;
using System.Reflection;

namespace GarnoRix.OfficeAddin
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class StreamUriWinRTResolver : IUriToStreamResolver
    {
        public Stream UriToStream(Uri uri)
        {
            if (uri == null)
            {
                throw new System.Exception();
            }

            string path = uri.AbsolutePath;

            return GetContent(path);
        }

        private Stream GetContent(string path)
        {
            try
            {
                // Slashes become backslashes, so a path of /web/a.html gives <folder>/\web\a.html.
                path = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Container)).Location) + "/" + path.Replace("/", "\\");

                return new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                // Any failure to build the path or open the file ends up as this exception.
                throw new System.Exception("Invalid path");
            }
        }
    }
}
