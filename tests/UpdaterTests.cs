/*
 * Each test writes configs into the Updates folder and packages into the Work temp folder, runs
 * the updater's real entry point through RunUpdater, and checks UpdateLog.txt, the target folder
 * and the recorded version file. The tests need a Unix host: a shell script stands in for an
 * installer, chmod and /bin/sleep are used, and PATH is joined with a colon. Repeated runs within
 * one test see the version that the run before recorded.
 */
using GaltaVex;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class UpdaterTests : TestBase
    {
        [Fact]
        public void SignedZipIsExtractedAndTamperedZipRefused()
        {
            string Zip = Package("t_zip", "1.0", "new");
            string Target = Path.Combine(Work, "t_zip_target");
            Directory.CreateDirectory(Target);
            File.WriteAllText(Path.Combine(Target, "old.txt"), "old");
            Config("t_zip", "type: zip\nlocation: " + Zip + "\ntarget: " + Target + "\n");
            Form Window = OpenSigner("t_zip");
            Sign(Window, "1.1");
            Window.Close();
            // A trailing line break on the signature file must not stop it from verifying, as the
            // asserts below show.
            File.AppendAllText(Path.Combine(Work, "t_zip.signature"), "\r\n");

            // Nothing is recorded yet, so the version before "vs" in the log line is empty, which
            // leaves two spaces.
            Assert.Contains("Checking t_zip:  vs 1.1", RunUpdater());
            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(Target, "old.txt")));
            // After a successful extraction the old content and the backup folder are both gone.
            Assert.False(Directory.Exists(Target + "_backup"));
            // The recorded version is written with a trailing newline.
            Assert.Equal("1.1\n", Recorded("t_zip"));

            // The package now has new content and version 1.2 but keeps the old signature, so the
            // check fails and nothing changes.
            Package("t_zip", "1.2", "forged");
            Assert.Contains("Invalid File Signature", RunUpdater());
            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "readme.txt")));
            Assert.Equal("1.1\n", Recorded("t_zip"));
        }

        [Fact]
        public void BrokenZipRestoresTarget()
        {
            string Target = Path.Combine(Work, "t_bad_target");
            Directory.CreateDirectory(Target);
            File.WriteAllText(Path.Combine(Target, "old.txt"), "old");
            // Text that is not a zip makes extraction fail, and the target is put back with no
            // version recorded.
            File.WriteAllText(Path.Combine(Work, "t_bad.zip"), "no zip");
            File.WriteAllText(Path.Combine(Work, "t_bad.version"), "1.0");
            Config("t_bad", "type: zip\nlocation: " + Work + "/t_bad.zip\ntarget: " + Target + "\n");

            Assert.Contains("Failed to extract ZIP archive", RunUpdater());
            Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "old.txt")));
            Assert.Null(Recorded("t_bad"));
        }

        [Fact]
        public void NsisInstallerRunsSilentlyWithOptions()
        {
            string Installer = Path.Combine(Work, "t_nsis.exe");
            // The installer is a shell script that writes its arguments to a file; it is not yet
            // executable, so the first run fails.
            File.WriteAllText(Installer, "#!/bin/sh\necho \"$@\" > " + Work + "/args\n");
            File.WriteAllText(Path.Combine(Work, "t_nsis.version"), "2.0");
            Config("t_nsis", "type: nsis\nlocation: " + Installer + "\noptions: /D=here\n");

            Assert.Contains("Exception Running Installer", RunUpdater());
            Assert.Null(Recorded("t_nsis"));

            Process.Start("chmod", "+x " + Installer).WaitForExit();
            RunUpdater();
            // /S is put before the configured options.
            Assert.Equal("/S /D=here\n", File.ReadAllText(Path.Combine(Work, "args")));
            Assert.Equal("2.0\n", Recorded("t_nsis"));
        }

        [Fact]
        public void MsiIsHandedToMsiexecSilently()
        {
            // The stubs folder sits four levels above the test assembly's folder; putting it first
            // on PATH lets it supply msiexec.
            string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestBase).Assembly.Location), "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(Path.Combine(Work, "t_msi.msi"), "msi");
            File.WriteAllText(Path.Combine(Work, "t_msi.version"), "1.5");
            Config("t_msi", "type: msi\nlocation: " + Work + "/t_msi.msi\noptions: REBOOT=ReallySuppress\n");

            string Log = RunUpdater();
            Assert.Contains("Running Installer - msiexec /i \"", Log);
            // The downloaded installer path ends in the version plus .msi, and /qn comes before
            // the options.
            Assert.Contains("1.5.msi\" /qn REBOOT=ReallySuppress", Log);
            Assert.Equal("1.5\n", Recorded("t_msi"));
        }

        [Fact]
        public void FolderIsCopiedUnlessItsProcessRunsAndKillEndsIt()
        {
            string Source = Path.Combine(Work, "t_dir");
            Directory.CreateDirectory(Path.Combine(Source, "sub"));
            File.WriteAllText(Path.Combine(Source, "sub", "f.txt"), "f");
            File.WriteAllText(Source + ".version", "3.0");
            string Target = Path.Combine(Work, "t_dir_target");
            string Sleeper = Path.Combine(Work, "t_sleeper");
            // A copy of sleep named t_sleeper gives a running process whose name matches the
            // running key.
            File.Copy("/bin/sleep", Sleeper);
            Process Running = Process.Start(Sleeper, "60");
            string Text = "type: folder\nlocation: " + Source + "\ntarget: " + Target + "\nrunning: t_sleeper\n";
            Config("t_dir", Text);

            Assert.Contains("Aborted Update - Process(es) In Use", RunUpdater());
            Assert.False(Directory.Exists(Target));
            Assert.Null(Recorded("t_dir"));

            // With kill set, the process is ended and the folder is copied, sub-folder included.
            Config("t_dir", Text + "kill: true\n");
            RunUpdater();
            Assert.True(Running.HasExited);
            Assert.Equal("f", File.ReadAllText(Path.Combine(Target, "sub", "f.txt")));
            Assert.Equal("3.0\n", Recorded("t_dir"));
        }

        [Fact]
        public void LoadFromFileReadsInstallerAndRunningKeys()
        {
            // runningtype Service maps to RunIndicatorType.service, so that value is read
            // regardless of case.
            Config("t_keys", "type: msi\nlocation: C:\\p\\a.msi\noptions: A=1 B=2\nrunning: svc\nrunningtype: Service\nkill: True\n");
            Updater U = new Updater();
            Assert.True(U.LoadFromFile(Path.Combine(Updates, "t_keys.config"), "t_keys"));
            Assert.Equal("C:\\p\\a.msi", U.Location);
            Assert.Equal("A=1 B=2", U.Options);
            Assert.Equal("svc", U.RunningIndicator);
            Assert.Equal(Updater.RunIndicatorType.service, U.RunningType);
            Assert.True(U.KillProcesses);
        }

        [Fact]
        public void MissingPackageIsLoggedAndTheRunGoesOn()
        {
            File.WriteAllText(Path.Combine(Work, "t_gone.version"), "1.0");
            Config("t_gone", "type: zip\nlocation: " + Work + "/t_gone.zip\ntarget: " + Work + "/t_gone_target\n");
            Directory.CreateDirectory(Path.Combine(Work, "t_next"));
            File.WriteAllText(Path.Combine(Work, "t_next.version"), "1.0");
            Config("t_next", "type: folder\nlocation: " + Work + "/t_next\ntarget: " + Work + "/t_next_target\n");

            // One missing package is logged and does not stop the other config from being updated.
            Assert.Contains("File Download/Copy Failed.", RunUpdater());
            Assert.Null(Recorded("t_gone"));
            Assert.Equal("1.0\n", Recorded("t_next"));
        }

        [Fact]
        public void VersionAndPackageAreFetchedOverHttp()
        {
            Package("t_web", "1.3\r\n", "web");
            // Port 0 lets the system choose a free port, which is released again so the
            // HttpListener can bind it.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            string Url = "http://127.0.0.1:" + ((IPEndPoint)Free.LocalEndpoint).Port + "/";
            Free.Stop();
            HttpListener Server = new HttpListener();
            Server.Prefixes.Add(Url);
            Server.Start();
            new Thread(delegate ()
            {
                while (Server.IsListening)
                {
                    // Exceptions are swallowed; once Server is closed, GetContext throws and
                    // IsListening ends the loop.
                    try
                    {
                        HttpListenerContext C = Server.GetContext();
                        // Requests are served from Work by URL path, so the version file is
                        // fetched from beside the zip; missing files get 404.
                        string F = Path.Combine(Work, C.Request.Url.AbsolutePath.TrimStart('/'));
                        C.Response.StatusCode = File.Exists(F) ? 200 : 404;
                        if (File.Exists(F))
                            C.Response.OutputStream.Write(File.ReadAllBytes(F), 0, (int)new FileInfo(F).Length);
                        C.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            Config("t_web", "type: zip\nlocation: " + Url + "t_web.zip\ntarget: " + Work + "/t_web_target\n");

            RunUpdater();
            Server.Close();
            Assert.Equal("web", File.ReadAllText(Path.Combine(Work, "t_web_target", "readme.txt")));
            // The version file's \r\n ending is stored as a single \n.
            Assert.Equal("1.3\n", Recorded("t_web"));
        }

        [Fact]
        public void VersionCodeRules()
        {
            // Pieces compare as numbers, so 10 beats 9.
            Assert.Equal(1, VersionCode.Compare("1.10", "1.9"));
            // A letter suffix breaks a tie on the number.
            Assert.Equal(1, VersionCode.Compare("1.2b", "1.2a"));
            // When the leading pieces are equal, the version with more pieces is greater, and any
            // version is greater than an empty one.
            Assert.Equal(-1, VersionCode.Compare("1.2", "1.2.1"));
            Assert.Equal(1, VersionCode.Compare("1.2.1", "1.2"));
            Assert.Equal(0, VersionCode.Compare("1.2", "1.2"));
            Assert.Equal(1, VersionCode.Compare("1.0", ""));
            VersionCode.CodePiece A = new VersionCode.CodePiece();
            VersionCode.CodePiece B = new VersionCode.CodePiece();
            // A single piece holding a letter, such as 3b, compares above 3a, and swapping the
            // operands flips the sign.
            A.Parse("3b");
            B.Parse("3a");
            Assert.Equal(1, A.CompareTo(B));
            Assert.Equal(-1, B.CompareTo(A));
        }
    }
}
