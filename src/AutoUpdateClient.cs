/*
 * Fetches a signed update manifest over HTTP and, when it names a newer version, downloads the
 * installer into a fresh staging folder. CheckAsync reads the manifest under a byte cap and a
 * timeout, verifies it through AutoUpdateManifest, and returns it only if it is newer.
 * DownloadAsync takes that manifest, streams the installer to disk with exact-size checks,
 * verifies the file and writes the signed envelope beside it. Both methods share one HttpClient
 * and get their deadlines from linked cancellation sources. A failed download removes its staging
 * folder through CleanupStagingDirectory, which deletes only flat, GUID-named folders directly
 * under the staging root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace UsageWidget
{
    public sealed class AutoUpdateClient : IDisposable
    {
        public const string DownloadBase = "https://evvatra.com/downloads/";
        public static readonly Uri ManifestUri = new Uri(DownloadBase + "update.json");

        private readonly HttpClient client;
        private readonly string publicKeyForTests;
        private readonly TimeSpan manifestTimeout;
        private readonly TimeSpan downloadTimeout;

        /// <summary>
        /// Redirects, decompression and cookies are off, so a redirect comes back as a 3xx status,
        /// which CheckResponse rejects because it accepts only 200.
        /// </summary>
        public AutoUpdateClient() : this(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseCookies = false, CheckCertificateRevocationList = true }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(3)) { }
        /// <summary>
        /// The client owns the handler and disposes it. A non-null publicKeyXml makes CheckAsync
        /// verify with that key instead of the default one.
        /// </summary>
        internal AutoUpdateClient(HttpMessageHandler handler, string publicKeyXml, TimeSpan checkTimeout, TimeSpan fileTimeout)
        {
            client = new HttpClient(handler, true);
            // With the client timeout made infinite, each call's CancelAfter is the only deadline.
            // Without this, the default 100-second limit would cut off downloads allowed three
            // minutes.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Evvatra-Updater/1.0");
            publicKeyForTests = publicKeyXml;
            manifestTimeout = checkTimeout;
            downloadTimeout = fileTimeout;
        }

        /// <summary>
        /// Returns null when the manifest is valid but not newer. It throws on network, status,
        /// size, encoding or signature failures.
        /// </summary>
        public async Task<AutoUpdateManifest> CheckAsync(Version currentVersion, CancellationToken cancellationToken)
        {
            if (currentVersion == null) throw new ArgumentNullException("currentVersion");
            using (var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                requestCancellation.CancelAfter(manifestTimeout);
                using (var request = new HttpRequestMessage(HttpMethod.Get, ManifestUri))
                {
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token).ConfigureAwait(false))
                    using (var registration = requestCancellation.Token.Register(response.Dispose))
                    {
                        CheckResponse(response, ManifestUri, AutoUpdateManifest.MaximumManifestBytes);
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var probe = new MemoryStream())
                        {
                            await CopyBoundedAsync(source, probe, AutoUpdateManifest.MaximumManifestBytes, requestCancellation.Token).ConfigureAwait(false);
                            // A dispose triggered by the timeout can end the copy early with a
                            // short read. This check turns that into a cancellation instead of
                            // parsing truncated JSON.
                            requestCancellation.Token.ThrowIfCancellationRequested();
                            // The throwing UTF-8 decoder rejects invalid byte sequences instead of
                            // replacing them with U+FFFD.
                            string json = new UTF8Encoding(false, true).GetString(probe.ToArray());
                            AutoUpdateManifest manifest = publicKeyForTests == null ? AutoUpdateManifest.ParseAndVerify(json) : AutoUpdateManifest.ParseAndVerify(json, publicKeyForTests);
                            return manifest.IsNewerThan(currentVersion) ? manifest : null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a PreparedUpdate only after the file's length equals manifest.Bytes and
        /// VerifyInstaller returns. Any exception leaves complete false, so the finally block
        /// removes the staging folder.
        /// </summary>
        public async Task<PreparedUpdate> DownloadAsync(AutoUpdateManifest manifest, CancellationToken cancellationToken)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            cancellationToken.ThrowIfCancellationRequested();
            string directory = CreateStagingDirectory();
            bool complete = false;
            try
            {
                string installerPath = Path.Combine(directory, manifest.FileName);
                using (var fileCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    fileCancellation.CancelAfter(downloadTimeout);
                    using (var request = new HttpRequestMessage(HttpMethod.Get, manifest.InstallerUri))
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, fileCancellation.Token).ConfigureAwait(false))
                    using (var registration = fileCancellation.Token.Register(response.Dispose))
                    {
                        CheckResponse(response, manifest.InstallerUri, manifest.Bytes);
                        // CheckResponse only bounds Content-Length by the limit, but here it must
                        // match exactly. For example, with manifest.Bytes at 5,000,000, a declared
                        // 4,999,999 passes CheckResponse but is rejected here.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != manifest.Bytes) throw new InvalidDataException("The update download has an unexpected size.");
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                        {
                            long copied = await CopyBoundedAsync(source, target, manifest.Bytes, fileCancellation.Token).ConfigureAwait(false);
                            // CopyBoundedAsync throws only when the body is too long, so a short
                            // body is caught here.
                            if (copied != manifest.Bytes) throw new InvalidDataException("The update download is incomplete.");
                            await target.FlushAsync(fileCancellation.Token).ConfigureAwait(false);
                        }
                    }
                    // Cancellation is rechecked on both sides of verification so that a timeout
                    // during hashing or writing never yields a PreparedUpdate.
                    fileCancellation.Token.ThrowIfCancellationRequested();
                    manifest.VerifyInstaller(installerPath);
                    fileCancellation.Token.ThrowIfCancellationRequested();
                    string manifestPath = Path.Combine(directory, "update.json");
                    // The manifest's SignedEnvelope is written as UTF-8 without a byte-order mark,
                    // next to the installer.
                    File.WriteAllText(manifestPath, manifest.SignedEnvelope, new UTF8Encoding(false));
                    complete = true;
                    return new PreparedUpdate { Manifest = manifest, DirectoryPath = directory, InstallerPath = installerPath, ManifestJsonPath = manifestPath };
                }
            }
            finally { if (!complete) CleanupStagingDirectory(directory); }
        }

        private static void CheckResponse(HttpResponseMessage response, Uri expected, long limit)
        {
            // The response is accepted only when the status is 200, the final request URI equals
            // the expected one, there is no content encoding, and any declared length is between 0
            // and the limit. A missing Content-Length is allowed here, and the size is then
            // enforced while copying.
            bool valid = response.StatusCode == HttpStatusCode.OK && response.Content != null && response.RequestMessage != null && response.RequestMessage.RequestUri == expected && response.Content.Headers.ContentEncoding.Count == 0 && (!response.Content.Headers.ContentLength.HasValue || (response.Content.Headers.ContentLength.Value >= 0 && response.Content.Headers.ContentLength.Value <= limit));
            if (!valid) throw new InvalidDataException("The update server returned an invalid response.");
        }

        /// <summary>
        /// The running total is checked before each write, so the target never gets more than limit
        /// bytes. With limit 100 and two 64-byte reads, the second read brings the total to 128 and
        /// throws, and the target holds only 64 bytes.
        /// </summary>
        private static async Task<long> CopyBoundedAsync(Stream source, Stream target, long limit, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[65536];
            long total = 0;
            while (true)
            {
                int count = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (count == 0) break;
                total += count;
                if (total > limit) throw new InvalidDataException("The update download exceeds its expected size.");
                await target.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
            }
            return total;
        }

        internal static string StagingRoot { get { return Path.Combine(SettingsStore.InstallDirectory, "Updates"); } }
        /// <summary>
        /// Each level is created and then checked for a reparse point, so a link at any level stops
        /// staging. The GUID in "N" format gives 32 lowercase hex digits, which is the only name
        /// the cleanup method accepts.
        /// </summary>
        private static string CreateStagingDirectory()
        {
            Directory.CreateDirectory(SettingsStore.InstallDirectory);
            RejectReparsePoint(SettingsStore.InstallDirectory);
            Directory.CreateDirectory(StagingRoot);
            RejectReparsePoint(StagingRoot);
            string path = Path.Combine(StagingRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); RejectReparsePoint(path); return path;
        }
        internal static void RejectReparsePoint(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The update staging location is invalid."); }
        public static void CleanupStagingDirectory(string directory)
        {
            try
            {
                string full = Path.GetFullPath(directory);
                // The method returns without action unless the folder sits directly in StagingRoot
                // (compared case-insensitively), has a 32-hex-digit name and exists.
                if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(StagingRoot), StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(full), "\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant) || !Directory.Exists(full)) return;
                RejectReparsePoint(SettingsStore.InstallDirectory); RejectReparsePoint(StagingRoot); RejectReparsePoint(full);
                // A folder with subdirectories is left in place because only a flat folder is
                // deleted.
                if (Directory.GetDirectories(full).Length != 0) return;
                string[] files = Directory.GetFiles(full);
                // Every file is checked before any is deleted, so a reparse point stops cleanup
                // before partial removal.
                foreach (string file in files) RejectReparsePoint(file);
                foreach (string file in files) File.Delete(file);
                Directory.Delete(full, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }
        public void Dispose() { client.Dispose(); }
    }
}
