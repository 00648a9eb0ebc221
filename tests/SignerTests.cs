/*
 * Drives the signer window end to end: it lists configs, signs a package with a new key, then
 * tries a mismatched public key and a missing package, checking each message box text that Sign
 * captures.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class SignerTests : TestBase
    {
        [Fact]
        public void ListsValidConfigsSignsPackageAndWritesVersion()
        {
            string Zip = Package("t_sig", "1.0\r\n", "one");
            Config("t_sig", "type: zip\nlocation: " + Zip + "\ntarget: " + Work + "/t_sig\n");
            // A config without a target must be left out of the list.
            Config("t_nozip", "type: zip\nlocation: " + Zip + "\n");

            Form Window = OpenSigner(null);
            ComboBox List = (ComboBox)Window.Controls["UpdateList"];
            Sign(Window, "1.1");
            // Signing with no entry selected shows no message.
            Assert.Empty(Messages);
            List.SelectedItem = "t_sig";
            Assert.Contains("t_sig", List.Items.Cast<object>());
            Assert.DoesNotContain("t_nozip", List.Items.Cast<object>());
            // The version box shows the package's version file with its trailing line break
            // dropped.
            Assert.Equal("1.0", Window.Controls["VersionNo"].Text);

            Sign(Window, "1.1");
            Assert.Equal(new[] { "Signature generated and validated." }, Messages);
            Assert.True(File.Exists(Path.Combine(Updates, "key.public")));
            Assert.Equal(File.ReadAllText(Path.Combine(Keys, "t_sig.signature")), File.ReadAllText(Path.Combine(Work, "t_sig.signature")));
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(Work, "t_sig.version")).Trim());

            // A public key from a new key pair no longer matches the signing key, so validation
            // fails and the recorded version stays 1.1.
            File.WriteAllText(Path.Combine(Updates, "key.public"), new RSACryptoServiceProvider().ToXmlString(false));
            Sign(Window, "1.2");
            Assert.Equal("The signature file did not validate. Please try again.", Messages[1]);
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(Work, "t_sig.version")).Trim());

            File.Delete(Zip);
            Sign(Window, "1.2");
            Assert.Equal("Unable to download file!", Messages[2]);

            ((Button)Window.Controls["button2"]).PerformClick();
            Assert.True(Window.IsDisposed);
        }
    }
}
