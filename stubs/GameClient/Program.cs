// Plain stand-in for the game client (main.exe), a host program that is not rebuilt: a 1024x768
// window whose only child, a multiline TextBox, is what the launcher's FindLargestChildWindow
// finds, so the keys it forwards show up there. It reads and writes no memory, so the launcher
// lists its character as not yet read.
using System;
using System.Windows.Forms;

namespace GameClient
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var window = new Form
            {
                Text = "Main",
                ClientSize = new System.Drawing.Size(1024, 768),
                StartPosition = FormStartPosition.CenterScreen
            };
            window.Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill });
            Application.Run(window);
        }
    }
}
