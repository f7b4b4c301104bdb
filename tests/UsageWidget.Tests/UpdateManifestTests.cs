/*
 * Checks the signed update manifest and the install step. A fresh 2048-bit RSA key signs a JSON
 * payload, and the payload and signature are wrapped together in a base64 envelope. ParseAndVerify
 * must accept it with the matching public key and refuse a changed payload. Install runs from a
 * copied build into temporary folders, with its system hooks replaced by delegates.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace UsageWidget.Tests {
    public class UpdateManifestTests {
        [Fact]
        public void SignedEnvelopeIsAcceptedAndAChangedPayloadIsRefused() {
            using (var rsa = new RSACryptoServiceProvider(2048)) {
                // The installer name carries the product prefix that the data profile's marker starts with.
                string product = WidgetDataProfile.MarkerContents.Split(' ')[0];
                // The sha256 field is 64 characters, the length of a hex SHA-256 digest.
                string json = "{\"schemaVersion\":1,\"version\":\"1.4.0\",\"fileName\":\"" + product + "-Setup-1.4.0.exe\",\"bytes\":1048576,\"sha256\":\"" + new string('a', 64) + "\"}";
                byte[] payload = Encoding.UTF8.GetBytes(json);
                // Signs the exact UTF-8 bytes with SHA-256, so any changed byte breaks the
                // signature.
                byte[] signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                // Passing false exports only the public key.
                string publicKey = rsa.ToXmlString(false);

                AutoUpdateManifest manifest = AutoUpdateManifest.ParseAndVerify(Envelope(payload, signature), publicKey);
                Assert.Equal("1.4.0", manifest.VersionText);
                Assert.Equal(1048576, manifest.Bytes);

                // Only the size changes, and reusing the old signature must raise
                // InvalidDataException.
                byte[] changed = Encoding.UTF8.GetBytes(json.Replace("1048576", "2097152"));
                Assert.Throws<InvalidDataException>(() => AutoUpdateManifest.ParseAndVerify(Envelope(changed, signature), publicKey));
            }
        }

        [Fact]
        public void InstallOnThisPcCopiesTheBuiltWidgetIntoTheDataFolder() {
            string root = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source"), data = Path.Combine(root, "data"), shortcut = Path.Combine(root, "menu.lnk");
            try {
                Directory.CreateDirectory(source);
                string built = typeof(WidgetInstallation).Assembly.Location;
                File.Copy(built, Path.Combine(source, "UsageWidget.exe"));
                // The config file is copied beside the executable because the test expects both
                // under App.
                File.Copy(built + ".config", Path.Combine(source, "UsageWidget.exe.config"));

                // The two-argument hook writes its target into a plain file; the other hooks
                // return false, return null or do nothing.
                var result = WidgetInstallation.Install(source, data, shortcut, target => false, (path, target) => File.WriteAllText(path, target), () => null, command => { });

                Assert.Equal(Path.Combine(data, "App", "UsageWidget.exe"), result.ExecutablePath);
                Assert.True(File.Exists(Path.Combine(data, "App", "UsageWidget.exe")));
                Assert.True(File.Exists(Path.Combine(data, "App", "UsageWidget.exe.config")));
            } finally {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Wraps the payload and signature as base64 fields of one JSON object, the form
        /// ParseAndVerify reads.
        /// </summary>
        private static string Envelope(byte[] payload, byte[] signature) {
            return new JavaScriptSerializer().Serialize(new {
                payloadBase64 = Convert.ToBase64String(payload),
                signatureBase64 = Convert.ToBase64String(signature)
            });
        }
    }
}
