extern alias Signer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test starts without the test configs, versions, keys and files of an earlier run, and removes its own.
    // The signing key folder and key.public are removed too: run the tests only where no real key is kept.
    public class TestBase : IDisposable
    {
        public static readonly string Updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixvolix", "Updates");
        public static readonly string Keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ixvolix Updater Keys");
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "galtavex-tests");
        public List<string> Messages = new List<string>();

        public TestBase()
        {
            Dispose();
            Directory.CreateDirectory(Updates);
            Directory.CreateDirectory(Work);
        }

        public void Dispose()
        {
            if (Directory.Exists(Updates))
                foreach (string F in Directory.GetFiles(Updates, "t_*", SearchOption.AllDirectories))
                    File.Delete(F);
            File.Delete(Path.Combine(Updates, "key.public"));
            if (Directory.Exists(Keys))
                Directory.Delete(Keys, true);
            if (Directory.Exists(Work))
                Directory.Delete(Work, true);
        }

        public static void Config(string App, string Text)
        {
            File.WriteAllText(Path.Combine(Updates, App + ".config"), Text);
        }

        // A zip package holding readme.txt, with its version file beside it
        public static string Package(string App, string Version, string Readme)
        {
            string Content = Path.Combine(Work, App + "_content");
            Directory.CreateDirectory(Content);
            File.WriteAllText(Path.Combine(Content, "readme.txt"), Readme);
            string Zip = Path.Combine(Work, App + ".zip");
            File.Delete(Zip);
            ZipFile.CreateFromDirectory(Content, Zip);
            Directory.Delete(Content, true);
            File.WriteAllText(Path.Combine(Work, App + ".version"), Version);
            return Zip;
        }

        // Runs the updater's start; returns UpdateLog.txt
        public static string RunUpdater()
        {
            typeof(GaltaVex.Updater).Assembly.EntryPoint.Invoke(null, null);
            return File.ReadAllText(Path.Combine(Updates, "UpdateLog.txt"));
        }

        public static string Recorded(string App)
        {
            string F = Path.Combine(Updates, App + ".version");
            return File.Exists(F) ? File.ReadAllText(F) : null;
        }

        public static Form OpenSigner(string App)
        {
            Form Window = new Signer::VersionSigner.SignVersion();
            Window.Show();
            ((ComboBox)Window.Controls["UpdateList"]).SelectedItem = App;
            return Window;
        }

        // Enters Version and clicks "Update and Sign"; a timer keeps the text of each message box
        // (a form of Mono's, its text in msgbox_text) and closes it
        public void Sign(Form Window, string Version)
        {
            Window.Controls["VersionNo"].Text = Version;
            Timer Closer = new Timer();
            Closer.Interval = 100;
            Closer.Tick += delegate
            {
                foreach (Form F in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (F != Window)
                    {
                        Messages.Add((string)F.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(F));
                        F.Close();
                    }
                }
            };
            Closer.Start();
            ((Button)Window.Controls["button1"]).PerformClick();
            Closer.Stop();
        }
    }
}
