using System;
using System.Diagnostics;

namespace QuavoLin.QuickSupport
{
    internal static class Host
    {
        /// <summary>
        /// Opens an http or https address in the user's browser through the Windows shell; any
        /// other address is ignored.
        /// </summary>
        public static void Open(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + u.AbsoluteUri + "\"") { UseShellExecute = false });
        }
    }
}
