using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

namespace alertdialog
{
    /// <summary>
    /// The FindWindowEx, SendMessage and WM_* declarations are not used by Main.
    /// </summary>
    static class Program
    {
        //FindWindow - To find a specific window
        [DllImport("User32.dll")]
        private static extern IntPtr FindWindow(String lpClassName, String lpWindowName);
        //FindWindowEx - To find a specific control in a window
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, 
                                                     string lpszClass, string lpszWindow);
        //Sendmessage - To send message to the control
        [DllImport("User32.dll")]
        private static extern Int32 SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, String
                                                   lParam);
        //To get the text from the window
        private const Int32 WM_GETTEXT = 0x000D;
        //TO set the text in the window
        private const Int32 WM_SETTEXT = 0x000C;
        //To simulate the click of a button
        private const Int32 WM_CLICK = 0xF5;


        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Class name of a standard Win32 dialog box; FindWindow needs both this and the exact
            // title to match.
            String strClassName = "#32770";
            String strWindowName = "Norroro MS Outlook Extension";
            IntPtr lngWindowHandle = new IntPtr(0);


            lngWindowHandle = FindWindow(strClassName, strWindowName);
       
            
            // The message box appears only if the dialog was open at start; when it is not found,
            // the program exits silently.
            if (!lngWindowHandle.Equals(IntPtr.Zero))
            {
                //This code will wait till the window is closed 
                while (true)
                {
                    // A zero handle means no top-level window with this class and title exists any
                    // more.
                    lngWindowHandle = FindWindow(strClassName, strWindowName);
                        
                    if (lngWindowHandle.Equals(IntPtr.Zero))
                        break;
                    // Poll once a second; there is no timeout, so the loop runs as long as the
                    // dialog stays open.
                    Thread.Sleep(1000);
                }
                    MessageBox.Show("Norroro MS Outlook Extension has been successfully removed from the system", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }


        }
    }
}
