/*
 * Keeps a shared in-memory update log, loads per-application update settings, decides whether a
 * newer version is published, and applies it by folder copy, zip extraction or a silent MSI or
 * NSIS install. The expected call order is LoadFromFile, then IsUpdateRequired, which fills
 * RemoteVersion and LocalVersion, then Update, which checks for running processes and dispatches
 * through RunUpdate. Packaged updates are fetched to a temp file and accepted only after an RSA
 * signature over the file's SHA-1 hash checks out against the installed public key. After a
 * successful install the remote version is stored in a per-application version file. VersionCode
 * compares the dotted version strings piece by piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GaltaVex
{
    /// <summary>
    /// All static members go through the most recently constructed instance, so a Logger must be
    /// created before Log, Clean, Flush or EventLog are used, or they throw NullReferenceException.
    /// </summary>
    public class Logger
    {
        private List<string> RecentLog = new List<string>();
        /// <summary>
        /// Each new Logger replaces this reference, so entries held by an earlier instance are no
        /// longer reachable through the static members.
        /// </summary>
        private static Logger instance = null;
        public Logger()
        {
            instance = this;
        }

        /// <summary>
        /// Hands out the live list itself, so callers see later entries and Clean empties what they
        /// hold.
        /// </summary>
        public static List<string> EventLog
        {
            get
            {
                return instance.RecentLog;
            }
        }
        public static void Log(string Msg)
        {
            // The "r" format is the RFC 1123 pattern, so every entry starts with the same
            // fixed-layout timestamp.
            string Out = DateTime.Now.ToString("r") + ": " + Msg;
            instance.RecentLog.Add(Out);
            Console.WriteLine(Out);
        }
        public static void Clean()
        {
            instance.RecentLog.Clear();
        }
        /// <summary>
        /// Rewrites UpdateLog.txt under the Updates folder in common application data with the
        /// whole current list, creating each folder level first if it is missing.
        /// </summary>
        public static void Flush()
        {
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\UpdateLog.txt";
            // CreateText truncates any existing file, so each Flush replaces the previous log file
            // rather than appending to it.
            TextWriter LogFile = File.CreateText(ConfigFile);
            try
            {
                foreach (string S in instance.RecentLog)
                {
                    LogFile.WriteLine(S);
                }
            }
            finally
            {
                LogFile.Flush();
                LogFile.Close();
            }

        }
    }


    /// <summary>
    /// One instance describes one configured application: LoadFromFile fills the settings,
    /// IsUpdateRequired fills the two version fields, and the install methods read both.
    /// </summary>
    class Updater
    {
        public enum RunIndicatorType
        {
            application,
            service
        }
        public enum UpdateType
        {
            foldercopy,
            unzip,
            nsisinstaller,
            msiinstaller
        }

        /// <summary>
        /// Set from the name passed to LoadFromFile; it names the per-application version file and
        /// the package copies kept under Packages.
        /// </summary>
        public string App;
        public string LocalVersion;
        public string RemoteVersion;

        /// <summary>
        /// Path or URL of the text that holds the published version; it is also the base from which
        /// GetSignature derives the signature location.
        /// </summary>
        public string RemoteConfigFile;
        public string Location;
        public string Target;
        /// <summary>
        /// Extra command-line text appended after the standard silent-install switches; empty adds
        /// nothing.
        /// </summary>
        public string Options = "";
        public UpdateType Method;

        /// <summary>
        /// Process name or service name checked before updating; the empty default skips the
        /// running check entirely.
        /// </summary>
        public string RunningIndicator = "";
        public RunIndicatorType RunningType;
        public Boolean KillProcesses;


        /// <summary>
        /// Fetches the package into a temp file without any signature check and returns its path,
        /// or "" when the fetch failed; the caller is left to delete the file.
        /// </summary>
        public string GetFile()
        {
            return CopyTempFile();
        }
        /// <summary>
        /// Location is always required, while Target is required only for the unzip method.
        /// </summary>
        private Boolean IsValid()
        {
            if (Location == null || Location == "")
                return false;
            if (Method == UpdateType.unzip)
            {
                if (Target == null || Target == "")
                    return false;
            }
            return true;
        }
        private Boolean IsRemote(string S)
        {
            if (S.ToUpper().IndexOf("HTTP") == 0)
                return true;
            return false;
        }
        /// <summary>
        /// Reads the whole file and returns the 20-byte SHA-1 digest that Verify and the signer
        /// work on.
        /// </summary>
        private static byte[] CalculateHash(string filename)
        {
            using (FileStream fs = new FileStream(filename, System.IO.FileMode.Open))
            using (System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed())
            {
                return sha1.ComputeHash(fs);
            }

        }
        /// <summary>
        /// Loads the public key XML from key.public in the Updates folder and checks a PKCS#1
        /// signature over the given SHA-1 digest. A missing key file, bad XML or a badly formed
        /// signature string all land in the catch, are logged under the same message, and give
        /// false.
        /// </summary>
        private static bool Verify(string Signature, byte[] Hash)
        {
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            string PublicKeyFile = ConfigFile + "\\key.public";
            try
            {
                TextReader tr = File.OpenText(PublicKeyFile);
                string PublicKey = tr.ReadToEnd();
                tr.Close();

                System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                rsa.FromXmlString(PublicKey);

                byte[] binarySignature = StringToByteArray(Signature);


                return rsa.VerifyHash(Hash, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"), binarySignature);
            }
            catch
            {
                Logger.Log("Unable to load RSA key");
                return false;
            }

        }
        /// <summary>
        /// Packs two hex digits per byte, high nibble first; for example "1F" gives (1 &lt;&lt; 4)
        /// + 15 = 31. An odd length throws, which Verify turns into a false result.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }
        /// <summary>
        /// ':' is the character just after '9', so digits subtract 48, upper-case letters subtract
        /// 55 ('A' 65 becomes 10) and lower-case letters subtract 87 ('a' 97 becomes 10).
        /// </summary>
        public static int GetHexVal(char hex)
        {
            return hex - (hex < ':' ? 48 : (hex < 'a' ? 55 : 87));
        }
        /// <summary>
        /// Also called by the signing tool right after it writes a signature, to confirm the new
        /// signature checks out against the installed public key.
        /// </summary>
        public Boolean ValidateSignature(string filename, string Signature)
        {
            byte[] hash = CalculateHash(filename);
            return Verify(Signature, hash);
        }



        /// <summary>
        /// Reads the published version, then the locally recorded one, and returns true only when
        /// VersionCode.Compare reports the remote one as greater. A missing or unreadable local
        /// file counts as version "", which parses to a single numeric 0, so "1.0" against "" gives
        /// 1 and an update, while "0" against "" gives 0 and none.
        /// </summary>
        public Boolean IsUpdateRequired()
        {
            if (IsRemote(RemoteConfigFile))
            {
                try
                {
                    System.Net.HttpWebRequest wr;
                    wr = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(RemoteConfigFile);
                    System.Net.HttpWebResponse wResp = (System.Net.HttpWebResponse)wr.GetResponse();
                    // Over HTTP the whole response body, trimmed, is taken as the version.
                    RemoteVersion = (new StreamReader(wResp.GetResponseStream())).ReadToEnd().Trim();
                    wResp.Close();

                }
                catch (Exception E)
                {
                    Logger.Log("Unable to download remote config file: " + E.Message);
                    return false;
                }
            }
            else
            {
                TextReader sr = null;
                try
                {
                    sr = File.OpenText(RemoteConfigFile);
                }
                catch (Exception E)
                {
                    Logger.Log("Unable to open remote config file: " + E.Message);
                    return false;
                }
                // For a file path only the first line is used as the version.
                RemoteVersion = sr.ReadLine().Trim();
                sr.Close();
                sr = null;
            }

            try
            {
                string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
                if (!Directory.Exists(ConfigFile))
                    Directory.CreateDirectory(ConfigFile);
                ConfigFile = ConfigFile + "\\Updates";
                if (!Directory.Exists(ConfigFile))
                    Directory.CreateDirectory(ConfigFile);
                // One version file per application, named from App, for example "MyApp.version";
                // RunUpdate writes the same path after a successful install.
                ConfigFile = ConfigFile + "\\" + App + ".version";
                try
                {
                    TextReader sr = File.OpenText(ConfigFile);
                    LocalVersion = sr.ReadToEnd().Trim();
                    sr.Close();
                    sr = null;

                }
                catch
                {
                    // Any read failure is treated as nothing installed yet rather than as an
                    // error.
                    LocalVersion = "";
                }
            }
            catch (Exception E)
            {
                Logger.Log("Unable to open local version information file: " + E.Message);
                return false;
            }
            Logger.Log("Checking " + App + ": " + LocalVersion + " vs " + RemoteVersion);
            if (VersionCode.Compare(RemoteVersion, LocalVersion) == 1)
                return true;
            return false;
        }
        /// <summary>
        /// Does not call IsUpdateRequired itself; it must have run first so RemoteVersion is set,
        /// since that value names the package files and is saved as the new local version. A
        /// running target aborts the update unless KillProcesses is set and termination succeeds.
        /// </summary>
        public void Update()
        {
            Logger.Log("Starting update for " + App + " from " + LocalVersion + " to " + RemoteVersion);
            Boolean Continue = true;
            if (RunningIndicator != "")
            {
                if (CheckRunning())
                {
                    Continue = false;
                    Logger.Log("   Software is already running.");
                    if (KillProcesses)
                    {
                        Logger.Log("   Attempting to terminate.");
                        if (!TerminateRunning())
                        {
                            Logger.Log("   Termination Failed.");
                        }
                        else
                        {
                            Continue = true;
                        }
                    }
                }
            }
            if (!Continue)
            {
                Logger.Log("Aborted Update - Process(es) In Use");
                return;
            }
            RunUpdate();
        }
        /// <summary>
        /// Reads lines of the form "key: value"; lines without a colon and unknown keys are
        /// ignored, and a later line with the same key overrides an earlier one. App is set only
        /// after the whole file parsed, and the return value is IsValid's verdict.
        /// </summary>
        public Boolean LoadFromFile(string fn, string Name)
        {
            try
            { 
                TextReader sr = File.OpenText(fn);

                string Line = sr.ReadLine();

                while (Line != null)
                {
                    string[] Segments = Line.Split(':');
                    if (Segments.Length > 1)
                    {
                        // Keys are matched after trimming and lower-casing, so "Location", "
                        // location " and "LOCATION" are the same key.
                        Segments[0] = Segments[0].Trim().ToLower();
                        Segments[1] = Segments[1].Trim();
                        if (Segments[0] == "type")
                        {
                            // Only the text between the first and second colon is looked at here;
                            // a value that names no known type leaves Method unchanged.
                            Segments[1] = Segments[1].ToLower();
                            if (Segments[1] == "zip")
                                Method = UpdateType.unzip;
                            else if (Segments[1] == "msi")
                                Method = UpdateType.msiinstaller;
                            else if (Segments[1] == "nsis")
                                Method = UpdateType.nsisinstaller;
                            else if (Segments[1] == "folder")
                                Method = UpdateType.foldercopy;


                        }

                        string Val = "";
                        for (int i = 1; i < Segments.Length; i++)
                        {
                            if (i > 1)
                                Val = Val + ":";
                            Val = Val + Segments[i];
                        }
                        if (Segments[0] == "location")
                        {
                            Location = Val;
                            RemoteConfigFile = Path.ChangeExtension(Location, ".version");

                        }
                        if (Segments[0] == "target")
                        {
                            Target = Val;
                        }
                        if (Segments[0] == "version")
                        {
                            RemoteConfigFile = Val;
                        }
                        if (Segments[0] == "options")
                        {
                            Options = Val;
                        }
                        if (Segments[0] == "running")
                        {
                            RunningIndicator = Val;
                        }
                        if (Segments[0] == "runningtype")
                        {
                            // Any value other than "service", compared case-insensitively, selects
                            // process-name checking.
                            RunningType = (Val.ToLower() == "service") ? RunIndicatorType.service : RunIndicatorType.application;
                        }
                        if (Segments[0] == "kill")
                        {
                            // Only "true", in any letter case, enables killing; every other value
                            // disables it.
                            KillProcesses = (Val.ToLower() == "true");
                        }
                    }
                    Line = sr.ReadLine();
                }
                sr.Close();



                App = Name;
                return IsValid();
            }
            catch (Exception E)
            {
                Logger.Log("Unable to load configuration file: " + E.Message);
                return false;
            }
        }
        /// <summary>
        /// For a service only the Running status counts, and a service that cannot be queried
        /// reports false; otherwise any process whose name matches RunningIndicator counts.
        /// </summary>
        public Boolean CheckRunning()
        {
            if (RunningType == RunIndicatorType.service)
            {
                try
                {
                    return new System.ServiceProcess.ServiceController(RunningIndicator).Status == System.ServiceProcess.ServiceControllerStatus.Running;
                }
                catch
                {
                    return false;
                }
            }
            return System.Diagnostics.Process.GetProcessesByName(RunningIndicator).Length > 0;
        }
        /// <summary>
        /// Stops the service and waits for Stopped with no time limit, or kills each matching
        /// process and waits for it to exit. The first exception ends the loop and returns false,
        /// so processes already killed stay killed.
        /// </summary>
        public Boolean TerminateRunning()
        {
            try
            {
                if (RunningType == RunIndicatorType.service)
                {
                    System.ServiceProcess.ServiceController Service = new System.ServiceProcess.ServiceController(RunningIndicator);
                    Service.Stop();
                    Service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                }
                else
                {
                    foreach (System.Diagnostics.Process P in System.Diagnostics.Process.GetProcessesByName(RunningIndicator))
                    {
                        P.Kill();
                        P.WaitForExit();
                    }
                }
            }
            catch (Exception E)
            {
                Logger.Log("   " + E.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies Location over Target directly, with no temp file and no signature check; any
        /// exception is logged and reported as false.
        /// </summary>
        public Boolean CopyFolder()
        {
            Logger.Log("Copying folder " + Location + " to " + Target);
            try
            {
                CopyDirectory(Location, Target);
            }
            catch (Exception E)
            {
                Logger.Log("Folder Copy Failed: " + E.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Recursive and depth-first; source files overwrite same-named destination files, while
        /// files already in the destination that are absent from the source are kept.
        /// </summary>
        private static void CopyDirectory(string Source, string Destination)
        {
            Directory.CreateDirectory(Destination);
            foreach (string F in Directory.GetFiles(Source))
                File.Copy(F, Destination + "\\" + Path.GetFileName(F), true);
            foreach (string D in Directory.GetDirectories(Source))
                CopyDirectory(D, Destination + "\\" + Path.GetFileName(D));
        }


        /// <summary>
        /// GetTempFileName creates an empty file first, so the download or copy overwrites it. On
        /// any failure the temp file is deleted and "" is returned, which the callers test for.
        /// </summary>
        private string CopyTempFile()
        {
            string TempFile = Path.GetTempFileName();
            try
            {
                if (IsRemote(Location))
                {
                    Logger.Log("Downloading File to Temporary Location...");
                    System.Net.HttpWebRequest wr;
                    wr = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(Location);
                    using (System.Net.HttpWebResponse wResp = (System.Net.HttpWebResponse)wr.GetResponse())
                    using (Stream sr = wResp.GetResponseStream())
                    using (Stream target = File.Create(TempFile))
                    {
                        // The response is copied in 1 KB chunks until Read returns 0, which marks
                        // the end of the stream.
                        int bufferSize = 1024;
                        byte[] buffer = new byte[bufferSize];
                        int read = sr.Read(buffer, 0, bufferSize);

                        while (read != 0)
                        {
                            target.Write(buffer, 0, read);
                            read = sr.Read(buffer, 0, bufferSize);
                        }
                        target.Close();
                        sr.Close();
                    }
                }
                else
                {
                    Logger.Log("Copying File to Temporary Location...");
                    File.Copy(Location, TempFile, true);
                }
            }
            catch (Exception E)
            {
                Logger.Log("Unable to fetch " + Location + ": " + E.Message);
                File.Delete(TempFile);
                return "";
            }
            return TempFile;
        }
        private string GetSignature()
        { string TempFile = Path.GetTempFileName();
            string SignatureLocation = Path.ChangeExtension(RemoteConfigFile, ".signature");

            try
            {
                if (IsRemote(SignatureLocation))
                {
                    Logger.Log("Downloading File to Temporary Location...");
                    System.Net.HttpWebRequest wr;
                    wr = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(SignatureLocation);
                    using (System.Net.HttpWebResponse wResp = (System.Net.HttpWebResponse)wr.GetResponse())
                    using (Stream sr = wResp.GetResponseStream())
                    using (Stream target = File.Create(TempFile))
                    {
                        int bufferSize = 1024;
                        byte[] buffer = new byte[bufferSize];
                        int read = sr.Read(buffer, 0, bufferSize);

                        while (read != 0)
                        {
                            target.Write(buffer, 0, read);
                            read = sr.Read(buffer, 0, bufferSize);
                        }
                        target.Close();
                        sr.Close();
                    }
                }
                else
                {
                    Logger.Log("Copying File to Temporary Location...");
                    File.Copy(SignatureLocation, TempFile, true);
                }
            }
            catch
            { return ""; }
            
            TextReader tr = File.OpenText(TempFile);
            string signature = tr.ReadToEnd().Trim();
            tr.Close();
            File.Delete(TempFile);
            return signature;
        }


        /// <summary>
        /// An empty signature string means none could be fetched; that is accepted only while no
        /// key.public is installed, and any non-empty signature goes through full verification.
        /// </summary>
        private Boolean CheckSignature(string TempFile)
        {
            string signature = GetSignature();
            if (signature == "")
            {
                // without an installed public key, packages are not signed
                string PublicKeyFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix\\Updates\\key.public";
                if (!File.Exists(PublicKeyFile))
                    return true;
                Logger.Log("Missing File Signature");
                return false;
            }
            return ValidateSignature(TempFile, signature);
        }

        /// <summary>
        /// Fetches and verifies the package, moves it into Packages, moves the current Target aside
        /// as Target_backup and extracts into a fresh Target. If extraction fails the partial
        /// Target is removed and the backup is moved back; on success both the package copy and the
        /// backup are deleted.
        /// </summary>
        public Boolean UnzipFolder()
        {
            string TempFile = CopyTempFile();
            if (TempFile == "")
            { 
                Logger.Log("File Download/Copy Failed.");
                return false;
            }
            if (!CheckSignature(TempFile))
            {
                Logger.Log("Invalid File Signature");
                File.Delete(TempFile);
                return false;
            }
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Packages";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            // For example, App "MyApp" and RemoteVersion "2.1" give "MyApp 2.1.zip" under
            // Packages.
            ConfigFile = ConfigFile + "\\" + App + " " + RemoteVersion + ".zip";
            if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
            Logger.Log("Transferring file to " + ConfigFile);
            // File.Move fails when the destination exists, which is why an older copy is deleted
            // just above.
            File.Move(TempFile, ConfigFile);

            if (Directory.Exists(Target + "_backup"))
            {
                Logger.Log("Disposing of previous backup");
                Directory.Delete(Target + "_backup", true);
            }
            // Target has to be moved out of the way because ExtractToDirectory throws when a file
            // it would write already exists.
            if (Directory.Exists(Target))
            {
                Logger.Log("Moving existing folder @ " + Target);
                Directory.Move(Target, Target + "_backup");
            }

            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(ConfigFile, Target);
            }
            catch (Exception e)
            {
                Logger.Log("Failed to extract ZIP archive: " + e.Message);
                if (Directory.Exists(Target))
                    Directory.Delete(Target, true);
                // Waits one second between deleting the partial folder and moving the backup back
                // into its place.
                Thread.Sleep(1000);
                if (Directory.Exists(Target + "_backup"))
                    Directory.Move(Target + "_backup", Target);
                return false;
            }

            Logger.Log("Disposing of update content");
            try
            {
                File.Delete(ConfigFile);
                // A failure here is only logged; the update has already been extracted, so the
                // method still returns true.
                Directory.Delete(Target + "_backup", true);
            }
            catch
            {
                Logger.Log("Couldn't delete content");
            }
            return true;
        }
        /// <summary>
        /// Same fetch, verify and move-to-Packages sequence as UnzipFolder, then runs msiexec on
        /// the stored package and waits for it to exit before deleting the package.
        /// </summary>
        public Boolean SilentInstallMSI()
        {
            string TempFile = CopyTempFile();
            if (TempFile == "")
            {
                Logger.Log("File Download/Copy Failed.");
                return false;
            }
            if (!CheckSignature(TempFile))
            {
                Logger.Log("Invalid File Signature");
                File.Delete(TempFile);
                return false;
            }
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Packages";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            // The name pattern here is "App + Version.msi", with a literal " + " between the two
            // parts.
            ConfigFile = ConfigFile + "\\" + App + " + " + RemoteVersion + ".msi";
            if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
            Logger.Log("Transferring file to " + ConfigFile);
            File.Move(TempFile, ConfigFile);

            System.Diagnostics.ProcessStartInfo oInfo = new System.Diagnostics.ProcessStartInfo();
            // "/i" installs the given package and "/qn" runs it with no user interface; Options
            // follow after a space.
            oInfo.Arguments = "/i \"" + ConfigFile + "\" /qn";
            if (Options != "")
                oInfo.Arguments = oInfo.Arguments + " " + Options;
            oInfo.CreateNoWindow = true;
            oInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            oInfo.FileName = "msiexec";
            oInfo.UseShellExecute = false;

            Logger.Log("Running Installer - " + oInfo.FileName + " " + oInfo.Arguments);
            try
            {
                System.Diagnostics.Process.Start(oInfo).WaitForExit();
            }
            catch (Exception E)
            {
                Logger.Log("Exception Running Installer : " + E.Message);
                return false;
            }

            Logger.Log("Installation Complete");
            Logger.Log("Disposing of update content");
            File.Delete(ConfigFile);
            return true;
        }
        /// <summary>
        /// Same fetch, verify and move-to-Packages sequence, then runs the stored package itself
        /// with the NSIS silent switch "/S" and waits for it to exit.
        /// </summary>
        public Boolean SilentInstallNSIS()
        {
            string TempFile = CopyTempFile();
            if (TempFile == "")
            {
                Logger.Log("File Download/Copy Failed.");
                return false;
            }
            if (!CheckSignature(TempFile))
            {
                Logger.Log("Invalid File Signature");
                File.Delete(TempFile);
                return false;
            }
            
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Packages";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\" + App + " " + RemoteVersion + ".exe";
            if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
            Logger.Log("Transferring file to " + ConfigFile);
            File.Move(TempFile, ConfigFile);

            System.Diagnostics.ProcessStartInfo oInfo = new System.Diagnostics.ProcessStartInfo();
            oInfo.Arguments = "/S";

            if (Options != "")
                oInfo.Arguments = oInfo.Arguments + " " + Options;

            oInfo.CreateNoWindow = true;
            oInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            oInfo.FileName = ConfigFile;
            oInfo.UseShellExecute = false;


            Logger.Log("Running Installer - " + oInfo.FileName + " " + oInfo.Arguments);
            try
            {
                System.Diagnostics.Process.Start(oInfo).WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception E1)
            {
                // 740 is the Win32 error for an operation that requires elevation; the retry asks
                // for elevation through the "runas" verb.
                if (E1.NativeErrorCode == 740)
                {

                    oInfo = new System.Diagnostics.ProcessStartInfo();
                    oInfo.Arguments = "/S";
                    if (Options != "")
                        oInfo.Arguments = oInfo.Arguments + " " + Options;
                    oInfo.CreateNoWindow = true;
                    oInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    oInfo.FileName = ConfigFile;
                    // The "runas" verb takes effect only through ShellExecute, so UseShellExecute
                    // must be true for this second attempt.
                    oInfo.UseShellExecute = true;
                    oInfo.Verb = "runas";

                    Logger.Log("Running Installer (2nd Try) - " + oInfo.FileName + " " + oInfo.Arguments);

                    try
                    {
                        System.Diagnostics.Process.Start(oInfo).WaitForExit();
                    }
                    catch (Exception E)
                    {
                        Logger.Log("Exception Running Installer : " + E.Message);
                        return false;
                    }

                }
                else
                {
                    Logger.Log("Exception Running Installer : " + E1.Message);
                    return false;
                }
            }
            catch (Exception E)
            {
                Logger.Log("Exception Running Installer : " + E.Message);
                return false;
            }

            Logger.Log("Installation Complete");
            Logger.Log("Disposing of update content");

            File.Delete(ConfigFile);
            return true;

        }

        /// <summary>
        /// Dispatches on Method and, only on success, records RemoteVersion in the per-application
        /// version file, so the next IsUpdateRequired sees the versions as equal and reports no
        /// update.
        /// </summary>
        public void RunUpdate()
        {
            Boolean OK = false;
            switch (Method)
            {
                case UpdateType.foldercopy: OK = CopyFolder(); break;
                case UpdateType.unzip: OK = UnzipFolder(); break;
                case UpdateType.msiinstaller: OK = SilentInstallMSI(); break;
                case UpdateType.nsisinstaller: OK = SilentInstallNSIS(); break;
            }

            if (OK)
            {

                string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
                if (!Directory.Exists(ConfigFile))
                    Directory.CreateDirectory(ConfigFile);
                ConfigFile = ConfigFile + "\\Updates";
                if (!Directory.Exists(ConfigFile))
                    Directory.CreateDirectory(ConfigFile);
                ConfigFile = ConfigFile + "\\" + App + ".version";

                // The in-memory version is updated before the write, so it stays current even if
                // saving the file fails.
                LocalVersion = RemoteVersion;
                try
                {
                    StreamWriter sw = File.CreateText(ConfigFile);
                    sw.WriteLine(RemoteVersion);
                    sw.Flush();
                    sw.Close();
                }
                catch
                {
                    Logger.Log("Unable to save new version to file!");
                }
            }
        }
    }


    /// <summary>
    /// Splits version strings on '.' and compares corresponding pieces from left to right; the
    /// first piece that differs decides. For example "1.2" against "1.10" compares 2 with 10 and
    /// gives -1, and "1.2.1" against "1.2" gives 1 because the left side has a piece more.
    /// </summary>
    public class VersionCode
    {
        public class CodePiece
        {
            public enum PieceStyle
            {
                numeric,
                alpha,
                both
            }

            public PieceStyle Style;
            public int Number;
            public string Alpha = "";

            public int CompareTo(CodePiece P)
            {
                return Compare(this, P);
            }

            /// <summary>
            /// Collects all digits into one number and all other characters into one text, wherever
            /// they appear, so "2rc1" becomes Number 21 with Alpha "rc". Empty or whitespace-only
            /// text gives a numeric piece, "" gives 0, and a digit run beyond int range makes
            /// int.Parse throw.
            /// </summary>
            public void Parse(string S)
            {
                string N = "";
                string A = "";
                for (int i = 0; i < S.Length; i++)
                {
                    if (S[i] >= '0' && S[i] <= '9')
                    {
                        N = N + S[i].ToString();
                    }
                    else
                    {
                        A = A + S[i].ToString();
                    }
                }
                if (A.Trim() == "")
                {
                    Style = PieceStyle.numeric;
                    Number = (N == "") ? 0 : int.Parse(N);
                }
                else if (N != "")
                {
                    Style = PieceStyle.both;
                    Number = int.Parse(N);
                    Alpha = A;
                }
                else
                {
                    Style = PieceStyle.alpha;
                    Alpha = A;
                }
            }

            /// <summary>
            /// When both pieces carry a number, the larger number wins; a numbered piece beats a
            /// text-only one, and equal numbers fall through to the text comparison. For example,
            /// "2a" against "2": the numbers tie, then A has text and B has none, so the result is
            /// -1.
            /// </summary>
            public static int Compare(CodePiece A, CodePiece B)
            {
                if (A.Style == PieceStyle.numeric || A.Style == PieceStyle.both)
                {
                    if (B.Style == PieceStyle.numeric || B.Style == PieceStyle.both)
                    {
                        if (A.Number > B.Number)
                            return 1;
                        else if (A.Number < B.Number)
                            return -1;
                        // equal: do alpha compare;
                    }
                    else
                    {
                        return 1;
                    }
                }
                if (A.Style == PieceStyle.alpha || A.Style == PieceStyle.both)
                {
                    if (B.Style == PieceStyle.alpha || B.Style == PieceStyle.both)
                    {
                        // String.CompareTo is a culture-sensitive comparison, so the text order
                        // follows the current culture's rules.
                        int AlphaOrder = A.Alpha.CompareTo(B.Alpha);
                        if (AlphaOrder != 0)
                            return AlphaOrder;
                    }
                    else
                    {
                        return -1;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// The version string that the instance CompareTo overloads compare against.
        /// </summary>
        public string Code;
        public static CodePiece[] GetPieces(string C)
        {
            List<CodePiece> P = new List<CodePiece>();
            string[] Parts = C.Split('.');
            foreach (string S in Parts)
            {
                CodePiece Pc = new CodePiece();
                Pc.Parse(S);
                P.Add(Pc);
            }
            return P.ToArray();
        }
        /// <summary>
        /// When one string's pieces match the start of the other's, the one with more pieces is
        /// greater; for example "1.2" against "1.2.0" gives -1 even though the extra piece is 0.
        /// </summary>
        public static int Compare(string A, string B)
        {
            CodePiece[] PA = GetPieces(A);
            CodePiece[] PB = GetPieces(B);
            int R = 0;
            for (int i = 0; i < PA.Length; i++)
            {
                if (PB.Length - 1 < i)
                    return 1;
                R = CodePiece.Compare(PA[i], PB[i]);
                if (R != 0)
                    return R;
            }
            if (PB.Length > PA.Length)
                return -1;

            return 0;
        }
        public int CompareTo(string S)
        {
            return Compare(Code, S);
        }
        public int CompareTo(VersionCode Cd)
        {
            return CompareTo(Cd.Code);
        }

    }
}
