using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SelveNor
{
    /// <summary>
    /// The window calls of the forms (user32) and the DNS look-ups of the sign-in dialog. Where user32 is
    /// not there (not Windows), the window calls answer from the windows of this process. DNS is asked
    /// over UDP, from the DNS servers of the network interfaces.
    /// </summary>
    internal static class NativeMethods
    {
        private const int WM_SETREDRAW = 0x000B;
        private const int DnsTypeTxt = 16;

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowNative();

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowNative(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindowNative(IntPtr hWnd, ShowState nCmdShow);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRectNative(HandleRef hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowPlacementNative(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static IntPtr GetForegroundWindow()
        {
            if (IsWindows)
                return GetForegroundWindowNative();
            return Form.ActiveForm?.Handle ?? IntPtr.Zero;
        }

        public static bool IsWindow(IntPtr hWnd)
        {
            if (IsWindows)
                return IsWindowNative(hWnd);
            return Control.FromHandle(hWnd) != null;
        }

        /// <summary>Returns whether the window was visible before.</summary>
        public static bool ShowWindow(IntPtr hWnd, ShowState state)
        {
            if (IsWindows)
                return ShowWindowNative(hWnd, state);
            var control = Control.FromHandle(hWnd);
            if (control == null)
                return false;
            bool wasVisible = control.Visible;
            control.Visible = state != ShowState.SW_HIDE;
            return wasVisible;
        }

        public static bool GetWindowRect(HandleRef hWnd, out RECT rect)
        {
            if (IsWindows)
                return GetWindowRectNative(hWnd, out rect);
            rect = default(RECT);
            var control = Control.FromHandle(hWnd.Handle);
            if (control == null)
                return false;
            var bounds = control.Parent == null ? control.Bounds : control.RectangleToScreen(new Rectangle(Point.Empty, control.Size));
            rect = new RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            return true;
        }

        public static bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement)
        {
            if (IsWindows)
                return GetWindowPlacementNative(hWnd, ref placement);
            var form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            placement.rcNormalPosition = new RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            placement.showCmd = (int)(form.WindowState == FormWindowState.Minimized ? ShowState.SW_SHOWMINIMIZED
                : form.WindowState == FormWindowState.Maximized ? ShowState.SW_SHOWMAXIMIZED : ShowState.SW_SHOWNORMAL);
            return true;
        }

        /// <summary>Turns the painting of a window on or off (WM_SETREDRAW); nothing to do where there is no user32.</summary>
        public static void SetRedraw(IntPtr hWnd, bool redraw)
        {
            if (IsWindows)
                SendMessageNative(hWnd, WM_SETREDRAW, new IntPtr(redraw ? 1 : 0), IntPtr.Zero);
        }

        /// <summary>
        /// The DNS suffixes of this computer: its domain, then the suffixes of the network interfaces that
        /// are up.
        /// </summary>
        public static IEnumerable<string> FindDnsDomainNames()
        {
            var names = new List<string>();
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrEmpty(domainName))
                names.Add(domainName);
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                var suffix = adapter.GetIPProperties().DnsSuffix;
                if (!string.IsNullOrEmpty(suffix) && !names.Contains(suffix, StringComparer.OrdinalIgnoreCase))
                    names.Add(suffix);
            }
            return names;
        }

        /// <summary>
        /// The texts of the TXT records of a DNS name; empty when the name has none. The first DNS server
        /// that answers is used.
        /// </summary>
        public static IEnumerable<string> GetTxtRecords(string name)
        {
            var servers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Distinct();
            foreach (var server in servers)
            {
                try
                {
                    return QueryTxtRecords(server, name);
                }
                catch (SocketException ex)
                {
                    Utils.Trace(ex);
                }
            }
            return new string[0];
        }

        private static string[] QueryTxtRecords(IPAddress server, string name)
        {
            var id = (ushort)new Random().Next(ushort.MaxValue);
            // header: id, recursion desired, one question
            var query = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                query.Add((byte)bytes.Length);
                query.AddRange(bytes);
            }
            // end of the name, type TXT, class IN
            query.AddRange(new byte[] { 0, 0, DnsTypeTxt, 0, 1 });

            using (var udp = new UdpClient(server.AddressFamily))
            {
                udp.Client.ReceiveTimeout = 3000;
                udp.Connect(server, 53);
                udp.Send(query.ToArray(), query.Count);
                IPEndPoint from = null;
                return ParseTxtAnswer(udp.Receive(ref from), id);
            }
        }

        private static string[] ParseTxtAnswer(byte[] answer, ushort id)
        {
            var result = new List<string>();
            // another id, or an error code (e.g. no such name), gives no records
            if (answer.Length < 12 || (answer[0] << 8 | answer[1]) != id || (answer[3] & 0x0F) != 0)
                return result.ToArray();
            int questions = answer[4] << 8 | answer[5];
            int answers = answer[6] << 8 | answer[7];
            int pos = 12;
            for (int i = 0; i < questions; i++)
                pos = SkipName(answer, pos) + 4;
            for (int i = 0; i < answers; i++)
            {
                pos = SkipName(answer, pos);
                int type = answer[pos] << 8 | answer[pos + 1];
                int length = answer[pos + 8] << 8 | answer[pos + 9];
                pos += 10;
                if (type == DnsTypeTxt)
                {
                    // a TXT record holds one or more strings, each after its length byte
                    var text = new StringBuilder();
                    for (int p = pos; p < pos + length; p += 1 + answer[p])
                        text.Append(Encoding.UTF8.GetString(answer, p + 1, answer[p]));
                    result.Add(text.ToString());
                }
                pos += length;
            }
            return result.ToArray();
        }

        private static int SkipName(byte[] answer, int pos)
        {
            while (answer[pos] != 0)
            {
                // a compression pointer (two bytes) ends the name
                if ((answer[pos] & 0xC0) == 0xC0)
                    return pos + 2;
                pos += 1 + answer[pos];
            }
            return pos + 1;
        }
    }
}
