// Stand-in for 文件查重助手, the app that the installer extracts and starts; the app itself is not
// part of this repository. It only shows a window that names itself and the build it is.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MelvaBex
{
    static class App
    {
        [STAThread]
        static void Main()
        {
            PortableExecutableKinds kind;
            ImageFileMachine machine;
            typeof(App).Module.GetPEKind(out kind, out machine);
            string build = (kind & PortableExecutableKinds.Required32Bit) != 0 ? "32 位版本" : "64 位版本";

            Form form = new Form();
            form.Text = "文件查重助手";
            form.ClientSize = new Size(360, 80);
            Label label = new Label();
            label.Text = "文件查重助手 的替身程序（" + build + "）";
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            form.Controls.Add(label);
            Application.Run(form);
        }
    }
}
