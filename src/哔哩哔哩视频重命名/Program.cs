/*
 * Starts the Windows Forms application: turns on visual styles and GDI text rendering, then runs
 * MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace 哔哩哔哩视频重命名
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
