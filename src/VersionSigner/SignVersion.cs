/*
 * A Windows Forms tool that lists every valid update configuration from the shared Updates folder,
 * shows the selected application's currently published version, and on "Update and Sign" fetches
 * the package, signs its SHA-1 hash with the RSA private key kept in the user's documents folder,
 * and writes the hex signature beside the package. It then checks the signature with the same
 * Updater.ValidateSignature that clients use, and only after that succeeds writes the new version
 * number to the application's version file.
 */
using GaltaVex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace VersionSigner
{
    public partial class SignVersion : Form
    {
        /// <summary>
        /// Created here so the static Logger.Log calls made inside Updater have an instance to
        /// write to.
        /// </summary>
        private Logger Log = new Logger();
        /// <summary>
        /// Filled in SignVersion_Load in the same order as the combo box items; entries are matched
        /// by App name.
        /// </summary>
        private List<Updater> Updates = new List<Updater>();

        public void UpdateVersionNumber(string Filename, string Version)
        {
            StreamWriter sw = File.CreateText(Filename);
            sw.WriteLine(Version);
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Creates an RSA key pair only when updater.public does not yet exist in the keys folder,
        /// writing the public and private XML to separate files, then copies the public key to
        /// key.public in the shared Updates folder where Verify reads it.
        /// </summary>
        private void GenerateSignatureKeys()
        {
            StreamWriter public_writer = null;
            StreamWriter private_writer = null;
            string publicKey = "";
            string privateKey = "";


            string FolderLoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\Ixvolix Updater Keys";
            if (!Directory.Exists(FolderLoc))
            {
                Directory.CreateDirectory(FolderLoc);

            }

            string public_key_path = FolderLoc + "\\updater.public";
            string private_key_path = FolderLoc + "\\updater.private";

            if (File.Exists(public_key_path))
                return;

            try
            {

                RSACryptoServiceProvider csp = new RSACryptoServiceProvider(new CspParameters() { ProviderType = 1, Flags = CspProviderFlags.UseArchivableKey, KeyNumber = (int)KeyNumber.Exchange });
                // ToXmlString(false) exports only the public parameters; the true call below
                // exports the private ones as well.
                publicKey = csp.ToXmlString(false);
                public_writer = File.CreateText(public_key_path);
                public_writer.Write(publicKey);

                privateKey = csp.ToXmlString(true);
                private_writer = File.CreateText(private_key_path);
                private_writer.Write(privateKey);

            }
            catch (Exception E)
            {
                Console.WriteLine("Exception generating a new key pair! More info:");
                Console.WriteLine(E.Message);
            }
            finally
            {
                // Tidy-up if we have failed before any File streams were closed
                if (public_writer != null) public_writer.Close();
                if (private_writer != null) private_writer.Close();
            }

            // File.Copy without overwrite throws if key.public already exists at the destination.
            File.Copy(public_key_path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix\\Updates\\key.public");

        }
        private static byte[] CalculateHash(string filename)
        {
                       

            using (FileStream fs = new FileStream(filename, System.IO.FileMode.Open))
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                return sha1.ComputeHash(fs);
            }         

        }
        /// <summary>
        /// Signs a precomputed digest; since the OID names SHA-1, buf must be the 20-byte output of
        /// CalculateHash. The private key is read from the keys folder on every call.
        /// </summary>
        private static byte[] Sign(byte[] buf, string certSubject, string AppName)
        {
            string FolderLoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\Ixvolix Updater Keys";
            if (!Directory.Exists(FolderLoc))
            {
                Directory.CreateDirectory(FolderLoc);
            }

            string private_key_path = FolderLoc + "\\Updater.private";

            string privateKey = File.ReadAllText(private_key_path);

            // set public and private key in provider
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.FromXmlString(privateKey);

            return csp.SignHash(buf, CryptoConfig.MapNameToOID("SHA1"));
        }

        public SignVersion()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Finds the Updater whose App matches the selection, fetches its package into a temp file,
        /// signs it, writes the signature, validates it, and finally publishes the typed version
        /// number. A failed fetch or failed validation stops before the version file is written.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (UpdateList.SelectedItem == null)
                return;
            GenerateSignatureKeys();
            foreach (Updater U in Updates)
            {
                if (U.App == UpdateList.SelectedItem.ToString())
                {
                    string TempFile = U.GetFile();
                    if (TempFile == "")
                    {
                        MessageBox.Show("Unable to download file!");
                        return;
                    }
                    // generate the signature
                    byte[] Sig = Sign(CalculateHash(TempFile), "", U.App);


                    // Two upper-case hex digits per byte, e.g. 0x1F becomes "1F", which is the
                    // form StringToByteArray parses back on the client side.
                    StringBuilder hex = new StringBuilder(Sig.Length * 2);
                    foreach (byte b in Sig)
                        hex.AppendFormat("{0:X2}", b);

                    string Signature = hex.ToString();

                    // archive signature for reference
                    string SigLoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\Ixvolix Updater Keys";
                    if (!Directory.Exists(SigLoc))
                    {
                        Directory.CreateDirectory(SigLoc);
                    }

                    // Kept in the keys folder as a reference copy; the client never reads this
                    // file.
                    StreamWriter sig_writer = File.CreateText(SigLoc + "\\" + U.App + ".signature");
                    sig_writer.Write(Signature);
                    sig_writer.Flush();
                    sig_writer.Close();

                    // Replaces the package's extension, e.g. "C:\pkg\app.zip" becomes
                    // "C:\pkg\app.signature", which matches where GetSignature looks while
                    // RemoteConfigFile is still derived from Location.
                    StreamWriter package_sig_writer = File.CreateText(Path.ChangeExtension(U.Location, ".signature"));
                    package_sig_writer.Write(Signature);
                    package_sig_writer.Flush();
                    package_sig_writer.Close();

                    // Validation uses the installed key.public rather than the key just used to
                    // sign, so a pass confirms that the installed public key matches the private
                    // key.
                    if (U.ValidateSignature(TempFile, Signature))
                    {
                        MessageBox.Show("Signature generated and validated.");
                    }
                    else
                    {
                        MessageBox.Show("The signature file did not validate. Please try again.");
                        File.Delete(TempFile);
                        return;
                    }

                    File.Delete(TempFile);
                    // Written last, so the new version is published only after the package has a
                    // signature that validates.
                    UpdateVersionNumber(U.RemoteConfigFile, VersionNo.Text);



                    return;
                }
            }

        }

        /// <summary>
        /// Every *.config file in the Updates folder becomes an entry named after its file name
        /// without extension; files that fail LoadFromFile are left out of both the list and
        /// Updates.
        /// </summary>
        private void SignVersion_Load(object sender, EventArgs e)
        {
            string ConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Ixvolix";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);
            ConfigFile = ConfigFile + "\\Updates";
            if (!Directory.Exists(ConfigFile))
                Directory.CreateDirectory(ConfigFile);

            string[] Files = Directory.GetFiles(ConfigFile, "*.config");
            foreach (string F in Files)
            {
                string Label = Path.GetFileNameWithoutExtension(F);
                Updater U = new Updater();
                if (U.LoadFromFile(F, Label))
                {
                    UpdateList.Items.Add(Label);
                    Updates.Add(U);
                }
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Fetches the published version to prefill the version box; the result of IsUpdateRequired
        /// is ignored, so if the fetch fails RemoteVersion keeps whatever value it already had.
        /// </summary>
        private void UpdateList_SelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (Updater U in Updates)
            {
                if (U.App == UpdateList.SelectedItem.ToString())
                {
                    U.IsUpdateRequired();
                    VersionNo.Text = U.RemoteVersion;
                }
            }
        }
    }
}
