/*
 * Tests the installer's install, cancel and uninstall paths, using a scratch folder per test and a
 * scratch Mono registry store shared by the class. Each test opens an InstallerForm through Open,
 * sets the path and the agree choice, and clicks a button. AnswerBoxes closes the message boxes
 * that the click raises and returns their titles, which the tests compare. Uninstall tests run the
 * installed uninstall.exe as a separate mono process and click its boxes through xdotool. That
 * process gets its own HOME, registry copy and PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelvaBex
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Key under HKLM that an install writes and an uninstall removes; the constructor deletes
        /// it so that no test sees an entry left by an earlier one.
        /// </summary>
        const string UninstKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PriritorFileDedup";
        /// <summary>
        /// Static, so every test in the class writes to the same registry folder; dir is per
        /// instance, and xUnit builds a new instance for each test.
        /// </summary>
        static readonly string RegistryStore = Scratch();
        readonly string dir = Scratch();

        static InstallerTests()
        {
            // Set in the static constructor so that it comes before any test touches Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryStore);
        }

        public InstallerTests()
        {
            // The false argument makes this a no-op when the key is absent instead of throwing.
            Registry.LocalMachine.DeleteSubKey(UninstKey, false);
            // Under Mono the Start-menu folder lands in the current directory.
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // The installed stand-in app, started when an install succeeds.
            Process.Start("pkill", "-f " + dir).WaitForExit();
            // Recursive, so it also removes the installed target, the Start-menu folder and the
            // registry copy made inside dir.
            Directory.Delete(dir, true);
        }

        static string Scratch()
        {
            // A GUID name keeps parallel or repeated runs from sharing a folder.
            string d = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static T Find<T>(Form form, string text) where T : Control
        {
            // Looks only at the form's direct child controls. A null text takes the first control
            // of type T. First throws when nothing matches, which fails the test.
            return form.Controls.OfType<T>().First(c => text == null || c.Text == text);
        }

        static InstallerForm Open(string path, bool agree)
        {
            InstallerForm form = new InstallerForm();
            // Shown before the fields are set so that the form's handlers run as they would for a
            // user.
            form.Show();
            Find<TextBox>(form, null).Text = path;
            Find<RadioButton>(form, agree ? "同意" : "不同意").Checked = true;
            return form;
        }

        // Runs act and closes each message box it shows, returning the boxes' titles.
        static List<string> AnswerBoxes(Action act)
        {
            List<string> titles = new List<string>();
            // A Windows Forms timer ticks on the UI thread, so it still fires while act sits in a
            // modal message box's loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // ToList copies OpenForms first, because closing a form changes that collection
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (!(f is InstallerForm)) { titles.Add(f.Text); f.Close(); }
            };
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            return titles;
        }

        string Install()
        {
            // The space and the non-ASCII characters check that such paths survive extraction and
            // the quoted UninstallString.
            string target = Path.Combine(dir, "装 目录");
            InstallerForm form = Open(target, true);
            // Exactly one box must appear, and it must be titled 安装成功; a second or missing box
            // fails the test.
            Assert.Equal(new[] { "安装成功" }, AnswerBoxes(() => Find<Button>(form, "安装").PerformClick()));
            Assert.True(form.IsDisposed);
            return target;
        }

        [Fact]
        public void Install_ExtractsAppIconUninstallerAndWritesRegistryEntry()
        {
            string target = Install();

            // The installer embeds two builds of the app, and the test expects the one that
            // matches the OS bitness to be written byte for byte.
            string res = Environment.Is64BitOperatingSystem ? "Embedded.AppExe64" : "Embedded.AppExe86";
            MemoryStream app = new MemoryStream();
            typeof(InstallerForm).Assembly.GetManifestResourceStream(res).CopyTo(app);
            Assert.Equal(app.ToArray(), File.ReadAllBytes(Path.Combine(target, "文件查重助手.exe")));
            Assert.True(File.Exists(Path.Combine(target, "app.ico")));
            Assert.True(File.Exists(Path.Combine(target, "uninstall.exe")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstKey))
            {
                Assert.Equal(target, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(target, "uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void InstallButton_IsEnabledOnlyWhileAgreeIsChecked()
        {
            using (InstallerForm form = Open(dir, false))
            {
                Button install = Find<Button>(form, "安装");
                Assert.False(install.Enabled);
                Find<RadioButton>(form, "同意").Checked = true;
                Assert.True(install.Enabled);
                Find<RadioButton>(form, "不同意").Checked = true;
                Assert.False(install.Enabled);
            }
        }

        [Fact]
        public void Install_RefusedOrFailed_ShowsBoxAndInstallsNothing()
        {
            string target = Path.Combine(dir, "app");
            string blocker = Path.Combine(dir, "file");
            File.WriteAllText(blocker, "");
            // Fetched by reflection because PerformClick does nothing on a disabled button.
            MethodInfo click = typeof(InstallerForm).GetMethod("BtnInstall_Click", BindingFlags.NonPublic | BindingFlags.Instance);

            // The button is disabled without agreement; its handler refuses on its own too.
            using (InstallerForm form = Open(target, false))
                Assert.Equal(new[] { "提示" }, AnswerBoxes(() => click.Invoke(form, new object[] { null, EventArgs.Empty })));
            // A path of only spaces must be refused with a 提示 box, just as a missing agreement is.
            using (InstallerForm form = Open("  ", true))
                Assert.Equal(new[] { "提示" }, AnswerBoxes(() => Find<Button>(form, "安装").PerformClick()));
            // Combining onto an existing file gives a folder that cannot be created, so the
            // install must fail with 错误 and leave the form open.
            using (InstallerForm form = Open(Path.Combine(blocker, "app"), true))
            {
                Assert.Equal(new[] { "错误" }, AnswerBoxes(() => Find<Button>(form, "安装").PerformClick()));
                Assert.True(form.Visible);
            }

            // None of the three attempts may leave the target folder or the registry entry behind.
            Assert.False(Directory.Exists(target));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstKey));
        }

        [Fact]
        public void Cancel_ClosesAndWritesNothing()
        {
            string target = Path.Combine(dir, "app");
            InstallerForm form = Open(target, true);
            Assert.Empty(AnswerBoxes(() => Find<Button>(form, "取消").PerformClick()));
            Assert.True(form.IsDisposed);
            Assert.False(Directory.Exists(target));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstKey));
        }

        static string Xdotool(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Reads all of stdout before waiting, so a full pipe cannot stall the child. An
                // empty result means the search found no window.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        // Waits for the button window of that name in a message box to show, then clicks it
        // until it is gone: a click that comes before the box takes input is lost.
        static void ClickButton(string name)
        {
            // The ^…$ anchors match the whole window name, so "No" will not also match a longer
            // name that contains it.
            string search = "search --onlyvisible --name ^" + name + "$";
            // Waits up to 100 × 200 ms = 20 s for the box to appear.
            for (int i = 0; i < 100 && Xdotool(search) == ""; i++) Thread.Sleep(200);
            // Tries at most 20 clicks, 500 ms apart, about 10 s in total.
            for (int i = 0; i < 20 && Xdotool(search) != ""; i++)
            {
                // %1 is the first window that the search found; the click lands 5 px inside its
                // corner.
                Xdotool(search + " mousemove --window %1 5 5 click 1");
                Thread.Sleep(500);
            }
        }

        void Uninstall(string target, string store, params string[] buttons)
        {
            string home = Path.Combine(dir, "home");
            // Five levels up from the test binaries to the repository's stubs folder; it goes
            // first on PATH so that commands the uninstaller starts are looked up there.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(target, "uninstall.exe") + "\" /uninstall")
            {
                // Under Mono the Start-menu folder is found in the current directory.
                UseShellExecute = false, WorkingDirectory = dir
            };
            // The uninstaller resolves the Desktop under this HOME, where the test places the
            // shortcut.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = store;
            psi.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                foreach (string button in buttons) ClickButton(button);
                // Buttons are clicked in the order given; the process then has 20 s to exit.
                Assert.True(p.WaitForExit(20000));
            }
        }

        [Fact]
        public void Uninstall_YesRemovesEverything_NoKeepsIt()
        {
            string target = Install();
            // Overwrites uninstall.exe with the installer assembly that this test was built
            // against, so that assembly's /uninstall path is the one exercised.
            File.Copy(typeof(InstallerForm).Assembly.Location, Path.Combine(target, "uninstall.exe"), true);
            string lnk = Path.Combine(dir, "home", "Desktop", "文件查重助手.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            // An empty file is enough, since only its existence is checked.
            File.WriteAllText(lnk, "");
            // The uninstaller gets a copy of the registry: this process caches the keys it has
            // opened, and would not see the child delete one.
            string store = Path.Combine(dir, "registry");
            Process.Start("cp", "-r " + RegistryStore + " " + store).WaitForExit();
            // The key as a folder in the copied store: lowercased, with backslashes turned into
            // slashes.
            string entry = Path.Combine(store, "LocalMachine", UninstKey.ToLowerInvariant().Replace('\\', '/'));
            string startMenu = Path.Combine(dir, "文件查重助手");

            // Answering No must leave the shortcut, the Start-menu folder, the key and the app in
            // place.
            Uninstall(target, store, "No");
            Assert.True(File.Exists(lnk));
            Assert.True(Directory.Exists(startMenu));
            Assert.True(Directory.Exists(entry));
            Assert.True(File.Exists(Path.Combine(target, "文件查重助手.exe")));

            Uninstall(target, store, "Yes", "OK");
            Assert.False(File.Exists(lnk));
            Assert.False(Directory.Exists(startMenu));
            Assert.False(Directory.Exists(entry));
            // Polls up to 50 × 200 ms = 10 s for the folder to go, rather than asserting as soon
            // as the process exits.
            for (int i = 0; i < 50 && Directory.Exists(target); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists(target));

            // Installed into a folder that holds a file of the user's: only the installed files go.
            string own = Path.Combine(target, "notes.txt");
            Directory.CreateDirectory(target);
            File.WriteAllText(own, "");
            // Install() reuses the same target path, so this installs into the folder that now
            // holds notes.txt.
            Install();
            File.Copy(typeof(InstallerForm).Assembly.Location, Path.Combine(target, "uninstall.exe"), true);
            Uninstall(target, store, "Yes", "OK");
            for (int i = 0; i < 50 && File.Exists(Path.Combine(target, "uninstall.exe")); i++) Thread.Sleep(200);
            // Only the user's file may remain after the uninstall.
            Assert.Equal(new[] { own }, Directory.GetFiles(target));
        }
    }
}
