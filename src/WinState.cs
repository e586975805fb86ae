using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuavoLin.QuickSupport
{
    internal static class WinState
    {
        /// <summary>
        /// Null while the input desktop is the user's own ("Default"); "secure" while another one
        /// (the lock screen, a UAC prompt, Ctrl+Alt+Del) has it, which the helper can neither see
        /// nor steer.
        /// </summary>
        public static string Probe()
        {
            var desk = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            // The secure desktops cannot be opened from the user's session.
            if (desk == IntPtr.Zero) return "secure";
            try
            {
                var name = new StringBuilder(256);
                return GetUserObjectInformation(desk, UOI_NAME, name, name.Capacity * 2, out _)
                    && name.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase) ? null : "secure";
            }
            finally { CloseDesktop(desk); }
        }

        private const uint DESKTOP_READOBJECTS = 0x0001;
        private const int UOI_NAME = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr desktop);
    }
}
