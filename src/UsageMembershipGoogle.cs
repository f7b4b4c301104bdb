/*
 * Runs a browser sign-in that sends a proof-key challenge and receives the returned code on a
 * loopback socket. The constructor creates the verifier, the state and a random callback path,
 * binds a listener on a local port the system picks, and builds the authorization address that
 * points back at it. ReceiveCodeAsync opens the browser, then accepts connections one at a time.
 * It checks each one with ReadHeadersAsync and TryCallback and answers it with ReplyAsync, until a
 * request carries the issued state. Verifier stays readable until Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace UsageWidget {
    /// <summary>
    /// SafeMessage carries the user-facing text; the base Exception message is left at its default.
    /// </summary>
    internal sealed class MembershipGoogleException : Exception {
        internal readonly string SafeMessage;
        internal MembershipGoogleException(string message) { SafeMessage = message; }
    }

    internal sealed class MembershipGoogleFlow : IDisposable {
        /// <summary>
        /// Most header bytes read from one connection; ReadHeadersAsync fails if the blank line
        /// ending the headers hasn't arrived within this many.
        /// </summary>
        private const int HeaderLimit = 8192;
        private readonly TcpListener listener;
        private readonly string callbackPath;
        private readonly string state;
        private readonly string authority;
        /// <summary>
        /// 48 random bytes in base64url form (64 characters); only its SHA-256 hash leaves the
        /// process as the challenge.
        /// </summary>
        private string verifier;
        internal string Verifier { get { return verifier; } }
        internal Uri AuthorizationUri { get; private set; }

        internal MembershipGoogleFlow(Uri origin) {
            verifier = RandomValue(48);
            state = RandomValue(32);
            // 24 random bytes (32 characters) in the path, so TryCallback accepts only this exact
            // callback address.
            callbackPath = "/auth/google/" + RandomValue(24);
            // Port 0 makes the system choose a free port, and binding to loopback keeps the
            // listener off external interfaces.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Server.ExclusiveAddressUse = true;
            // Backlog of 4 pending connections; a failed start stops the listener and replaces the
            // socket error with a user-facing message.
            try { listener.Start(4); }
            catch {
                listener.Stop();
                throw new MembershipGoogleException("로그인 응답을 받을 수 없습니다. 보안 프로그램의 로컬 연결 설정을 확인하거나 이메일 인증을 이용해 주세요.");
            }
            authority = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
            // State rides on the callback itself, so it comes back in the redirect's query.
            string callback = "http://" + authority + callbackPath + "?state=" + Uri.EscapeDataString(state);
            string challenge;
            // The challenge is the unpadded base64url SHA-256 of the verifier's ASCII bytes.
            using (SHA256 sha256 = SHA256.Create()) { challenge = Base64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(verifier))); }
            AuthorizationUri = new Uri(origin, "auth/v1/authorize?provider=google&redirect_to=" + Uri.EscapeDataString(callback) + "&code_challenge=" + challenge + "&code_challenge_method=s256&scopes=" + Uri.EscapeDataString("openid email profile"));
        }

        /// <summary>
        /// Returns the code from the first request that passes TryCallback without a denial.
        /// Malformed or foreign requests get a 400 and the loop keeps waiting. Cancellation stops
        /// the listener, which breaks a pending accept.
        /// </summary>
        internal async Task<string> ReceiveCodeAsync(Action<Uri> openBrowser, CancellationToken cancellation) {
            Action stop = delegate { listener.Stop(); };
            CancellationTokenRegistration cancellationRegistration = cancellation.Register(stop);
            try {
                cancellation.ThrowIfCancellationRequested();
                // A browser failure surfaces as cancellation if the token already fired, otherwise
                // as a user-facing exception.
                try { openBrowser(AuthorizationUri); }
                catch {
                    cancellation.ThrowIfCancellationRequested();
                    throw new MembershipGoogleException("기본 브라우저를 열지 못했습니다. Windows 기본 브라우저 설정을 확인하거나 이메일 인증을 이용해 주세요.");
                }
                while (true) {
                    cancellation.ThrowIfCancellationRequested();
                    TcpClient client;
                    // Accept throws once the listener is stopped; when the stop came from
                    // cancellation, OperationCanceledException replaces the socket error.
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch {
                        cancellation.ThrowIfCancellationRequested();
                        throw;
                    }
                    using (client)
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                        // Each connection gets 5 seconds, linked to the outer token; when that
                        // time runs out the client is closed, which breaks a stalled read or
                        // write.
                        timeout.CancelAfter(TimeSpan.FromSeconds(5));
                        Action closeClient = delegate { client.Close(); };
                        CancellationTokenRegistration timeoutRegistration = timeout.Token.Register(closeClient);
                        try {
                            NetworkStream stream = client.GetStream();
                            string headers = await ReadHeadersAsync(stream, timeout.Token);
                            bool denied;
                            string received;
                            if (!TryCallback(headers, out received, out denied)) {
                                await ReplyAsync(stream, 400, "이 로그인 요청은 사용할 수 없습니다.", timeout.Token);
                                // A rejected request doesn't end the flow; the listener keeps
                                // waiting for a valid callback.
                                continue;
                            }
                            await ReplyAsync(stream, 200, denied ? "Google 로그인이 완료되지 않았습니다. 위젯으로 돌아가 다시 시도해 주세요." : "로그인 응답을 받았습니다. 위젯으로 돌아가 결과를 확인해 주세요.", timeout.Token);
                            // The listener stops after the first state-matching callback, so later
                            // connections are refused. A cancellation that arrives during the
                            // reply still wins over the result.
                            listener.Stop();
                            cancellation.ThrowIfCancellationRequested();
                            if (denied) throw new MembershipGoogleException("Google 로그인이 취소되었거나 인증되지 않았습니다. 다시 시도하거나 이메일 인증을 이용해 주세요.");
                            return received;
                        } catch (MembershipGoogleException) {
                            throw;
                        } catch (Exception ex) {
                            cancellation.ThrowIfCancellationRequested();
                            // Network, timeout and malformed-header failures drop only this
                            // connection and the loop continues; any other exception propagates.
                            if (!(ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidDataException || ex is OperationCanceledException)) throw;
                            continue;
                        } finally { timeoutRegistration.Dispose(); }
                    }
                }
            } finally { cancellationRegistration.Dispose(); }
        }

        /// <summary>
        /// Accepts only a GET over HTTP/1.0 or 1.1 whose path equals callbackPath, with a single
        /// Host header equal to authority and a query without duplicate keys. When the state
        /// matches but there is an error or no code, it returns true with denied set. Otherwise the
        /// code must be a 36-character hyphenated GUID, with no token parameters present.
        /// </summary>
        private bool TryCallback(string headers, out string code, out bool denied) {
            code = null; denied = false;
            string[] lines = headers.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // Exactly three space-separated parts are required, so extra spaces in the request
            // line reject it.
            string[] first = lines[0].Split(' ');
            if (first.Length != 3 || first[0] != "GET" || (first[2] != "HTTP/1.1" && first[2] != "HTTP/1.0")) return false;
            string target = first[1];
            int question = target.IndexOf('?');
            // A query is mandatory because the state lives there; any '#' in the target rejects
            // it.
            if (question < 0 || target.Substring(0, question) != callbackPath || target.IndexOf('#') >= 0) return false;
            string host = null;
            // Header lines are scanned up to the first empty line. A line without a colon, one
            // starting with a colon, or one starting with whitespace rejects the request.
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++) {
                int colon = lines[i].IndexOf(':');
                if (colon < 1 || char.IsWhiteSpace(lines[i][0])) return false;
                if (string.Equals(lines[i].Substring(0, colon), "Host", StringComparison.OrdinalIgnoreCase)) {
                    if (host != null) return false;
                    host = lines[i].Substring(colon + 1).Trim();
                }
            }
            if (host != authority) return false;
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                foreach (string pair in target.Substring(question + 1).Split('&')) {
                    int equals = pair.IndexOf('=');
                    if (equals < 1) return false;
                    // '+' becomes a space before percent-decoding, as in form encoding. A pair
                    // with no '=' or with an empty key rejects the request, and so does a
                    // UriFormatException from decoding.
                    string key = Uri.UnescapeDataString(pair.Substring(0, equals).Replace('+', ' '));
                    string value = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                    if (query.ContainsKey(key)) return false;
                    query.Add(key, value);
                }
            } catch (UriFormatException) {
                return false;
            }
            string returnedState;
            // State is checked first, so a denial is reported only for a request that carries the
            // issued state.
            if (!query.TryGetValue("state", out returnedState) || !EqualState(state, returnedState)) return false;
            if (query.ContainsKey("error") || !query.TryGetValue("code", out code)) { denied = true; return true; }
            Guid parsed;
            // The "D" format needs 32 hex digits in 8-4-4-4-12 groups separated by hyphens, which
            // is what the length check of 36 matches.
            if (query.ContainsKey("access_token") || query.ContainsKey("refresh_token") || code.Length != 36 || !Guid.TryParseExact(code, "D", out parsed)) return false;
            return true;
        }

        /// <summary>
        /// Returns the text up to and including the blank line that ends the headers; any bytes
        /// after it are discarded. A byte outside printable ASCII other than CR, LF or tab, an end
        /// of stream before the terminator, or a full 8192-byte buffer each raise
        /// InvalidDataException.
        /// </summary>
        private static async Task<string> ReadHeadersAsync(NetworkStream stream, CancellationToken cancellation) {
            byte[] bytes = new byte[HeaderLimit]; int count = 0;
            while (count < bytes.Length) {
                int read = await stream.ReadAsync(bytes, count, bytes.Length - count, cancellation);
                if (read == 0) throw new InvalidDataException();
                for (int i = count; i < count + read; i++) if (bytes[i] > 126 || (bytes[i] < 32 && bytes[i] != 13 && bytes[i] != 10 && bytes[i] != 9)) throw new InvalidDataException();
                count += read;
                // The whole buffer is decoded again after each read, so a terminator split across
                // two reads is still found.
                string text = Encoding.ASCII.GetString(bytes, 0, count);
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0) return text.Substring(0, end + 4);
            }
            throw new InvalidDataException();
        }

        /// <summary>
        /// The fresh nonce appears both on the script tag and in the Content-Security-Policy, so
        /// only that inline script runs. The script resets the address to '/', which removes the
        /// code and state from the visible address and from history.
        /// </summary>
        private static async Task ReplyAsync(NetworkStream stream, int status, string message, CancellationToken cancellation) {
            string nonce = RandomValue(18);
            byte[] html = Encoding.UTF8.GetBytes("<!doctype html><html lang=\"" + L.Language + "\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Evvatra " + (L.English ? "sign-in" : "로그인") + "</title><body><h1>Evvatra</h1><p>" + WebUtility.HtmlEncode(L.Text(message)) + "</p><script nonce=\"" + nonce + "\">history.replaceState(null,'','/');</script></body></html>");
            // Content-Length counts the UTF-8 bytes, not characters, because the message may be
            // non-ASCII.
            string header = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + (status == 200 ? " OK" : " Bad Request") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + html.Length.ToString(CultureInfo.InvariantCulture) + "\r\nCache-Control: no-store\r\nPragma: no-cache\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'nonce-" + nonce + "'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'\r\nConnection: close\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(header);
            await stream.WriteAsync(bytes, 0, bytes.Length, cancellation);
            await stream.WriteAsync(html, 0, html.Length, cancellation);
        }

        /// <summary>
        /// After the length check, every character pair is XORed into one accumulator, so the loop
        /// covers the full length wherever the strings differ. For example, "ab" against "ac" gives
        /// 0 | ('b' ^ 'c') = 1, so the result is false.
        /// </summary>
        private static bool EqualState(string expected, string actual) {
            if (actual == null || actual.Length != expected.Length) return false;
            int value = 0;
            for (int i = 0; i < expected.Length; i++) value |= expected[i] ^ actual[i];
            return value == 0;
        }
        private static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Base64url of cryptographically random bytes with the padding trimmed: 48 bytes give 64
        /// characters, 32 give 43, 24 give 32, and 18 give 24.
        /// </summary>
        private static string RandomValue(int count) { byte[] bytes = new byte[count]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); } return Base64Url(bytes); }
        /// <summary>
        /// Stopping the listener also ends a pending accept; the verifier and address are cleared
        /// with it.
        /// </summary>
        public void Dispose() { listener.Stop(); verifier = null; AuthorizationUri = null; }
    }
}
