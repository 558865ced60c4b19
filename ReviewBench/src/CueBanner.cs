/*
 * .NET Framework's TextBox has no PlaceholderText. On Windows the same hint is the edit control's
 * cue banner (EM_SETCUEBANNER), sent once the control has its handle; under Mono it is not shown.
 */
using System.Runtime.InteropServices;

namespace ReviewBench;

public static class CueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>Grey hint shown while the box is empty.</summary>
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, 0, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, 0, value);
            }
        }
    }
}
