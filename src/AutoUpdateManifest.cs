/*
 * Checks a signed update envelope in stages: a JSON wrapper with a base64 payload and signature,
 * an RSA-2048/SHA-256 signature check against the embedded public key, and a strict parse of the
 * payload as a five-field manifest. Every parse or check failure raises the same
 * InvalidDataException, so callers cannot tell which check rejected the input. A verified instance
 * exposes the version, installer name, size and hash. IsNewerThan compares versions, and
 * VerifyInstaller checks a downloaded file against the name, size, header and hash. PreparedUpdate
 * pairs a manifest with paths on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// Immutable installer metadata extracted only after the embedded public key accepts its signature.
    /// </summary>
    public sealed class AutoUpdateManifest {
        /// <summary>
        /// This limit caps both the envelope's UTF-8 byte count and the serializer's MaxJsonLength.
        /// </summary>
        public const int MaximumManifestBytes = 16 * 1024;
        /// <summary>
        /// Equals 104,857,600 bytes, the upper bound for the manifest's bytes field.
        /// </summary>
        public const long MaximumInstallerBytes = 100L * 1024L * 1024L;

        public Version Version { get; private set; }
        public string VersionText { get; private set; }
        public string FileName { get; private set; }
        public long Bytes { get; private set; }
        public string Sha256 { get; private set; }
        public string SignedEnvelope { get; private set; }

        public Uri InstallerUri {
            // Plain string concatenation, so no separator is inserted between the base and the
            // file name.
            get { return new Uri(AutoUpdateClient.DownloadBase + FileName); }
        }

        /// <summary>
        /// Instances can only come from ParseAndVerify.
        /// </summary>
        private AutoUpdateManifest() {}

        public static AutoUpdateManifest ParseAndVerify(string envelope) {
            using (Stream key = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("UsageWidget.UpdateSigningPublicKey.xml")) {
                // A missing key resource gets its own message instead of the generic verification
                // failure.
                if (key == null) {
                    throw new InvalidDataException("The update verification key is unavailable.");
                }

                using (var reader = new StreamReader(key, Encoding.UTF8)) {
                    return ParseAndVerify(envelope, reader.ReadToEnd());
                }
            }
        }

        internal static AutoUpdateManifest ParseAndVerify(string envelope, string publicKeyXml) {
            // The size is measured in UTF-8 bytes, so multi-byte characters count more than once;
            // null or empty input is rejected.
            if (string.IsNullOrEmpty(envelope) ||
                Encoding.UTF8.GetByteCount(envelope) > MaximumManifestBytes) {
                throw InvalidManifest();
            }

            var serializer = new JavaScriptSerializer {
                MaxJsonLength = MaximumManifestBytes,
                RecursionLimit = 8
            };
            Dictionary<string, object> wrapper;
            try {
                wrapper = serializer.Deserialize<Dictionary<string, object>>(envelope);
            } catch (ArgumentException) {
                throw InvalidManifest();
            } catch (InvalidOperationException) {
                throw InvalidManifest();
            }

            string payloadBase64 = ReadString(wrapper, "payloadBase64");
            string signatureBase64 = ReadString(wrapper, "signatureBase64");
            // Both keys must already be present as strings, so a count of two rules out any extra
            // key.
            if (wrapper.Count != 2 || payloadBase64.Length > 8192 || signatureBase64.Length > 1024) {
                throw InvalidManifest();
            }

            byte[] payload;
            byte[] signature;
            try {
                payload = Convert.FromBase64String(payloadBase64);
                signature = Convert.FromBase64String(signatureBase64);
            } catch (FormatException) {
                throw InvalidManifest();
            }
            // A 2048-bit RSA signature is exactly 2048/8 = 256 bytes; the payload cap of 4096
            // bytes fits within the 8192-character base64 limit.
            if (payload.Length == 0 || payload.Length > 4096 || signature.Length != 256) {
                throw InvalidManifest();
            }

            try {
                var csp = new CspParameters { ProviderType = 24 }; // PROV_RSA_AES: SHA-256 RSA support.
                using (var rsa = new RSACryptoServiceProvider(csp)) {
                    // The imported public key is not kept in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // A key of any other size is rejected even if it verifies the signature.
                    if (rsa.KeySize != 2048 ||
                        !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
                        throw InvalidManifest();
                    }
                }
            } catch (CryptographicException) {
                throw InvalidManifest();
            }

            // The UTF-8 decoder refuses malformed bytes before Unicode strings are created.
            Dictionary<string, object> manifest;
            try {
                // With throwOnInvalid set, bad bytes raise DecoderFallbackException, an
                // ArgumentException caught below.
                string json = new UTF8Encoding(false, true).GetString(payload);
                manifest = serializer.Deserialize<Dictionary<string, object>>(json);
            } catch (ArgumentException) {
                throw InvalidManifest();
            } catch (InvalidOperationException) {
                throw InvalidManifest();
            }
            // Exactly five keys are allowed: schemaVersion, version, fileName, bytes and sha256.
            if (manifest == null || manifest.Count != 5 || ReadInteger(manifest, "schemaVersion") != 1) {
                throw InvalidManifest();
            }

            string versionText = ReadString(manifest, "version");
            Version version;
            // The pattern requires three parts with no leading zeros and at most five digits each,
            // so "01.2.3" and "1.2" fail. "99999.0.0" passes the pattern but is rejected by the
            // ushort bound of 65535.
            if (!Regex.IsMatch(versionText, @"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\z",
                RegexOptions.CultureInvariant) ||
                !Version.TryParse(versionText, out version) ||
                version.Major > ushort.MaxValue || version.Minor > ushort.MaxValue || version.Build > ushort.MaxValue) {
                throw InvalidManifest();
            }
            // The signed version token must therefore be visible verbatim in its signed installer name.
            string fileName = ReadString(manifest, "fileName");
            // For example, version "1.4.0" requires the name "Evvatra-Setup-1.4.0.exe".
            string expectedFileName = "Evvatra-Setup-" + versionText + ".exe";
            if (fileName != expectedFileName) {
                throw InvalidManifest();
            }
            long byteCount = ReadInteger(manifest, "bytes");
            string sha256 = ReadString(manifest, "sha256");
            // Installers under 64 bytes are rejected, and the hash must be 64 lowercase hex
            // characters, so uppercase hashes fail the later ordinal comparison.
            if (byteCount < 64 || byteCount > MaximumInstallerBytes ||
                !Regex.IsMatch(sha256, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)) {
                throw InvalidManifest();
            }

            return new AutoUpdateManifest {
                Version = NormalizeVersion(version),
                VersionText = versionText,
                FileName = fileName,
                Bytes = byteCount,
                Sha256 = sha256,
                SignedEnvelope = envelope
            };
        }

        public bool IsNewerThan(Version currentVersion) {
            if (currentVersion == null) {
                throw new ArgumentNullException("currentVersion");
            }
            return Version.CompareTo(NormalizeVersion(currentVersion)) > 0;
        }

        internal static Version NormalizeVersion(Version value) {
            // Three-part parses leave Revision at -1; it becomes 0 so that comparisons with
            // four-part versions line up.
            return new Version(value.Major, value.Minor, Math.Max(0, value.Build),
                Math.Max(0, value.Revision));
        }

        public void VerifyInstaller(string installerPath) {
            // Only the final file name is compared, using ordinal case; the directory is not
            // checked.
            if (!string.Equals(Path.GetFileName(installerPath), FileName, StringComparison.Ordinal)) {
                throw InvalidManifest();
            }
            // Reparse points such as symbolic links are rejected before the file is opened.
            if ((File.GetAttributes(installerPath) & FileAttributes.ReparsePoint) != 0) {
                throw InvalidManifest();
            }

            using (var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The length must match exactly, and the first two bytes must be 'M' and 'Z', the
                // executable header.
                if (stream.Length != Bytes || stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A) {
                    throw InvalidManifest();
                }
                // Rewinds past the two header bytes just read, so the hash covers the whole file.
                stream.Position = 0;
                using (SHA256 sha = SHA256.Create()) {
                    if (!string.Equals(Hex(sha.ComputeHash(stream)), Sha256, StringComparison.Ordinal)) {
                        throw InvalidManifest();
                    }
                }
            }
        }

        internal static string Hex(byte[] bytes) {
            // BitConverter yields "AB-CD"; removing dashes and lowering gives "abcd", matching the
            // lowercase-only Sha256 pattern.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static InvalidDataException InvalidManifest() {
            return new InvalidDataException("The update package could not be verified.");
        }

        private static string ReadString(Dictionary<string, object> values, string name) {
            object value;
            if (values == null || !values.TryGetValue(name, out value) || !(value is string)) {
                throw InvalidManifest();
            }
            return (string)value;
        }

        private static long ReadInteger(Dictionary<string, object> values, string name) {
            object value;
            if (values == null || !values.TryGetValue(name, out value) ||
                !(value is int || value is long)) {
                throw InvalidManifest();
            }
            // JavaScriptSerializer materialises JSON integers as int or long.
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Groups a verified manifest with its on-disk locations; the setters are internal, so only
    /// this assembly fills them in.
    /// </summary>
    public sealed class PreparedUpdate {
        public AutoUpdateManifest Manifest { get; internal set; }
        public string DirectoryPath { get; internal set; }
        public string InstallerPath { get; internal set; }
        public string ManifestJsonPath { get; internal set; }
    }
}
