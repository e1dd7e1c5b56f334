/*
 * Decides whether the app may run as a free three-day trial, either offline or online. Offline,
 * the start and end are kept DPAPI-protected in both a file and the registry. OrbitaTrial.Open
 * merges both copies under a named mutex, refuses a clock behind the saved end, rewrites the
 * copies and counts expiry from the earliest start. Online, a nonce-bound server reply is checked
 * against an RSA signature and kept with a stopwatch; Check, reached through OrbitaLicensing,
 * needs a renewed reply within two minutes. OrbitaLicenseRequest formats and parses license
 * request text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

public static class OrbitaTrial {
    /// <summary>
    /// Registry location of the second copy of the trial state, under HKEY_CURRENT_USER.
    /// </summary>
    private const string RegistryPath = @"Software\Orbita\Trial";

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);

    /// <summary>
    /// File copy of the trial state; Open keeps it and the registry value in step.
    /// </summary>
    public static string PathName {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orbita", "trial.dat"); }
    }

    /// <summary>
    /// Runs DPAPI in either direction: the input is copied to unmanaged memory for the call, the
    /// result is copied back, and both buffers are freed even when the call fails, which surfaces
    /// as CryptographicException.
    /// </summary>
    private static byte[] Protect(byte[] bytes, bool encrypt) {
        Blob input = new Blob();
        Blob output = new Blob();
        input.Length = bytes.Length;
        input.Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
        try {
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            if (!(encrypt
                ? CryptProtectData(ref input, "Orbita trial", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)))
                throw new CryptographicException();
            byte[] result = new byte[output.Length];
            System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        } finally {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data);
            // DPAPI allocates the output buffer itself, so it is released with LocalFree rather
            // than FreeHGlobal.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Returns true with a trial license while three days from the earliest recorded start remain;
    /// with create false and no stored state it returns false without saving any state.
    /// </summary>
    public static bool Open(string machine, bool create, out OrbitaLicenseData license, out string error) {
        license = null;
        error = "La prueba de 3 días terminó. Activá una licencia para continuar. Tus datos se conservan.";
        // A session-wide named mutex keeps two app instances from reading and rewriting the state
        // at once; an abandoned mutex still counts as acquired, and a five-second timeout ends in
        // the generic error below.
        using (var mutex = new System.Threading.Mutex(false, @"Local\OrbitaTrialState")) {
            bool locked = false;
            try {
                try { locked = mutex.WaitOne(5000); }
                catch (System.Threading.AbandonedMutexException) { locked = true; }
                if (!locked) throw new IOException();
                long now = OrbitaLicensing.UnixNow();
                long start = 0, end = 0;
                bool found = false;
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath)) {
                    // Both copies are read and merged, so removing one leaves the other's earliest
                    // start and latest end in force.
                    string[] states = { File.Exists(PathName) ? File.ReadAllText(PathName) : null, key.GetValue("State") as string };
                    foreach (string saved in states)
                        if (saved != null) {
                            found = true;
                            string[] parts = Encoding.UTF8.GetString(Protect(Convert.FromBase64String(saved), false)).Split('|');
                            long issued, expires;
                            // Each copy must decrypt to machine|issued|expires for this machine,
                            // with expires not before issued; any mismatch or undecryptable copy
                            // fails the whole check.
                            if (parts.Length != 3 || parts[0] != machine || !long.TryParse(parts[1], out issued) || !long.TryParse(parts[2], out expires) || issued <= 0 || expires < issued)
                                throw new CryptographicException();
                            start = start == 0 ? issued : Math.Min(start, issued);
                            end = Math.Max(end, expires);
                        }
                    if (!found && !create) return false;
                    if (!found) {
                        start = now;
                        end = now;
                    }
                    // End records the latest time seen; a clock more than 300 seconds behind it,
                    // for example now=1000 with end=1400, is refused instead of extending the
                    // trial.
                    if (now + 300 < end) {
                        error = "Revisá la fecha de Windows para continuar con la prueba.";
                        return false;
                    }
                    // Moving end forward to now lets the next run catch a clock set back past this
                    // moment.
                    end = Math.Max(now, end);
                    string serialized = Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(machine + "|" + start + "|" + end), true));
                    Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                    string temporary = PathName + ".tmp";
                    File.WriteAllText(temporary, serialized);
                    // Writing to a temporary file and then replacing avoids leaving a half-written
                    // state file.
                    if (File.Exists(PathName)) File.Replace(temporary, PathName, null);
                    else File.Move(temporary, PathName);
                    key.SetValue("State", serialized, Microsoft.Win32.RegistryValueKind.String);
                }
                // Expiry always counts from the merged start, not from end: a start of 1000 gives
                // Expires 1000 + 259200.
                license = new OrbitaLicenseData {
                    Version = 2,
                    Product = "orbita-desktop",
                    Id = "trial",
                    Machine = machine,
                    Customer = "Prueba gratuita",
                    Issued = start,
                    Expires = start + (3L * 86400)
                };
                return OrbitaLicensing.ValidatePeriod(license, now, out error);
            } catch (Exception ex) {
                // Only storage, access, decryption and format failures become the generic error;
                // anything else propagates, and the mutex is released in finally only if it was
                // acquired.
                if (!(ex is IOException || ex is UnauthorizedAccessException ||
                    ex is CryptographicException || ex is FormatException || ex is System.Security.SecurityException))
                    throw;
                error = "No se pudo validar la prueba en esta PC. Activá una licencia para continuar.";
                license = null;
                return false;
            } finally {
                if (locked) mutex.ReleaseMutex();
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Length; public IntPtr Data; }
}

/// <summary>
/// Fields are lowercase so the JSON keys of the server reply map to them by name.
/// </summary>
[System.Runtime.Serialization.DataContract]
public sealed class OrbitaTrialReply {
    [System.Runtime.Serialization.DataMember] public string product;
    [System.Runtime.Serialization.DataMember] public string machine;
    [System.Runtime.Serialization.DataMember] public string nonce;
    [System.Runtime.Serialization.DataMember] public string signature;
    [System.Runtime.Serialization.DataMember] public long issued;
    [System.Runtime.Serialization.DataMember] public long expires;
    [System.Runtime.Serialization.DataMember] public long now;
}

public static class OrbitaOnlineTrial {
    /// <summary>
    /// Guards current, clock, renewal and lastAttempt, which Check and the background renewal both
    /// touch.
    /// </summary>
    private static readonly object sync = new object();
    private static Stopwatch clock;
    private static OrbitaTrialReply current;
    private static Task renewal;
    private static long lastAttempt;

    public static string PathName {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orbita", "online-trial.json"); }
    }

    /// <summary>
    /// Sends a SHA-256 of the normalized machine id instead of the id itself, as 64 uppercase hex
    /// characters with BitConverter's dashes removed.
    /// </summary>
    public static string Digest(string machine) {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(OrbitaLicensing.NormalizeMachine(machine)))).Replace("-", "");
    }

    public static bool VerifyReply(OrbitaTrialReply r, string machine, string nonce) {
        try {
            // The reply must echo this request's nonce, so an older signed reply cannot be
            // replayed, and its span must be exactly three days.
            if (r == null || r.product != "orbita-trial-v1" || r.machine != Digest(machine) || r.nonce != nonce ||
                r.issued <= 0 || r.expires != r.issued + (3L * 86400) || r.now < r.issued || r.now > 253402300799L)
                return false;
            // The signed payload is these six fields in this order, joined with | and with numbers
            // in invariant culture; changing order or format makes valid replies fail.
            string payload = string.Join("|", new string[] { r.product, r.machine,
                r.issued.ToString(CultureInfo.InvariantCulture), r.expires.ToString(CultureInfo.InvariantCulture), r.now.ToString(CultureInfo.InvariantCulture), r.nonce });
            using (RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider()) {
                publicKey.PersistKeyInCsp = false;
                publicKey.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String("2Cz5cucJL6SD8t/ydiW2Wp6W57V0R6S80dwM6oua7lib7mJT5iHuzqFiB/Z9v0CATdrVaS79ozNuPSbXpNoiSeUo+NWLGaKHQv3XPreaeoAPangR4AuMz6Ik5efyN6D1s525H61d6h5gzJZtTFnakh9LjlOLpoxI84/cutVVhoXEvqSsQtjdODkVVIO4dccnclqhrZ/NsDEloiftbteTqEA24NkIUoq75gKs0j5u4Gg3D3RlWJVFvzl/JbIjtNFwKAR1VmJY3I01M4Spr2AtIbmQutTh3e6DooBa+PexFSfLrZcFkQADG4zrnDVlIjc5teSEvLtiNGNH9iz36dtxGhP4DLqnU9dGQ/+5C1iuTNJ0KujBboo6DrCuaAa8fTVBX3fLw9EwQO1okzIOUUUnIKZQk7B7zD4fEDyPzi07x9jJsrPNIALoAEwOvUz2x34RhfZRhXmwQVIdY7KQgvkFSW9gD0J2zIQ60pV4s6uTAFNkvreSgaAwzTkqGyU36gE9"),
                    Exponent = Convert.FromBase64String("AQAB") });
                // Checks an RSA signature over the SHA-256 of the UTF-8 payload; a malformed
                // base64 signature returns false through FormatException.
                return publicKey.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(r.signature));
            }
        } catch (FormatException) {
            return false;
        } catch (CryptographicException) {
            return false;
        }
    }

    private static OrbitaTrialReply Request(string machine) {
        Uri endpoint;
        // Only an absolute HTTPS endpoint is used; otherwise the exception message reaches the
        // user through Open.
        if (!Uri.TryCreate(OrbitaLicensing.TrialEndpoint, UriKind.Absolute, out endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("La prueba online todavía no está disponible. Falta publicar el servidor de activación.");
        string nonce = Guid.NewGuid().ToString("N");
        // The JSON is built by hand; the digest and the nonce are hex only, so no escaping is
        // needed.
        byte[] body = Encoding.UTF8.GetBytes("{\"machine\":\"" + Digest(machine) + "\",\"nonce\":\"" + nonce + "\"}");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.AllowAutoRedirect = false;
        request.ContentLength = body.Length;
        using (Stream requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream source = response.GetResponseStream())
        using (MemoryStream ms = new MemoryStream()) {
            byte[] buffer = new byte[1024];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                ms.Write(buffer, 0, read);
                // Reading stops with an error once more than 8192 bytes have arrived, checked
                // after each chunk of up to 1024 bytes.
                if (ms.Length > 8192) throw new IOException("Respuesta inválida.");
            }
            ms.Position = 0;
            OrbitaTrialReply reply = (OrbitaTrialReply)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OrbitaTrialReply)).ReadObject(ms);
            if (!VerifyReply(reply, machine, nonce)) throw new CryptographicException("Respuesta de prueba no válida.");
            return reply;
        }
    }

    /// <summary>
    /// Stores a verified reply and restarts the stopwatch, so Check measures time from this reply;
    /// lastAttempt goes back to 0 to match.
    /// </summary>
    private static void Accept(OrbitaTrialReply reply) {
        lock (sync) {
            current = reply;
            clock = Stopwatch.StartNew();
            lastAttempt = 0;
        }
    }

    public static bool Open(string machine, out OrbitaLicenseData license, out string error) {
        license = null;
        try {
            OrbitaTrialReply fresh = Request(machine);
            // The reply is kept even when already expired, so later Check calls report the trial
            // as ended.
            Accept(fresh);
            if (fresh.now >= fresh.expires) {
                error = "La prueba de 3 días terminó. Comprá y activá una licencia para continuar. Tus datos se conservan.";
                return false;
            }
            license = new OrbitaLicenseData { Version = 2, Product = "orbita-desktop", Id = "online-trial", Machine = machine, Customer = "Prueba gratuita", Issued = fresh.issued, Expires = fresh.expires };
            error = "";
            return true;
        } catch (InvalidOperationException ex) {
            error = ex.Message;
            return false;
        } catch (Exception ex) {
            // Network, size, signature and parsing failures become the connection message; other
            // exceptions propagate.
            if (!(ex is System.Net.WebException || ex is IOException || ex is CryptographicException ||
                ex is System.Runtime.Serialization.SerializationException || ex is System.Xml.XmlException)) throw;
            error = "No se pudo validar la prueba online. Revisá tu conexión e intentá nuevamente. Las licencias compradas funcionan sin conexión.";
            return false;
        }
    }

    /// <summary>
    /// Returns true only while a recently accepted reply shows time left; this is where renewals
    /// are started.
    /// </summary>
    public static bool Check(string machine, out string error) {
        lock (sync) {
            error = "La prueba necesita conexión para seguir validándose. Volvé a abrir Órbita con conexión. Tus datos se conservan.";
            if (current == null || clock == null) return false;
            long monotonic = (long)clock.Elapsed.TotalSeconds;
            // Time is judged from the server's now plus elapsed seconds, so changing the Windows
            // clock does not extend the trial.
            if (current.now + monotonic >= current.expires) {
                error = "La prueba de 3 días terminó. Activá una licencia para continuar. Tus datos se conservan.";
                return false;
            }
            if (monotonic >= 120) return false;
            // Example: at 70 s with no renewal running, a request starts and lastAttempt becomes
            // 70, so a failed attempt is retried from 85 s, while a success resets the stopwatch
            // to 0; at 120 s without one, Check fails.
            if (monotonic >= 60 && (renewal == null || renewal.IsCompleted) && monotonic - lastAttempt >= 15) {
                lastAttempt = monotonic;
                renewal = Task.Factory.StartNew(delegate {
                    // Expected failures are swallowed so the next Check can retry; the 120-second
                    // limit decides when the trial stops.
                    try { Accept(Request(machine)); }
                    catch (Exception ex) {
                        if (!(ex is System.Net.WebException || ex is IOException || ex is CryptographicException ||
                            ex is System.Runtime.Serialization.SerializationException || ex is System.Xml.XmlException || ex is InvalidOperationException)) throw;
                    }
                });
            }
            error = "";
            return true;
        }
    }
}

/// <summary>
/// The app's side of OrbitaLicensing (LicenseCommon.cs), which the engine's copy does without.
/// </summary>
public static partial class OrbitaLicensing {
    public static string TrialEndpoint {
        get { return OrbitaTrialSettings.Endpoint; }
    }

    /// <summary>
    /// Replaces valid and error with the online trial's Check result for this machine.
    /// </summary>
    static partial void CheckOnlineTrial(string machine, ref bool valid, ref string error) {
        valid = OrbitaOnlineTrial.Check(machine, out error);
    }
}

public static class OrbitaLicenseRequest {
    /// <summary>
    /// Trims and uppercases invariantly, so " ab-12 " becomes "AB-12"; empty is allowed and means
    /// no discount.
    /// </summary>
    public static string Discount(string value) {
        string text = (value ?? "").Trim().ToUpperInvariant();
        if (text.Length > 32 || !System.Text.RegularExpressions.Regex.IsMatch(text, "^[A-Z0-9_-]*$"))
            throw new ArgumentException("El código de descuento admite hasta 32 letras, números, guiones o guiones bajos.");
        return text;
    }

    public static string Format(string machine, string discount) {
        string normalized = OrbitaLicensing.NormalizeMachine(machine);
        string code = Discount(discount);
        // Without a discount the request is just the normalized machine id; with one it is three
        // lines that Parse reads back.
        return code.Length == 0 ? normalized : "Solicitud de licencia Órbita\nPC: " + normalized + "\nDescuento: " + code;
    }

    public static void Parse(string text, out string machine, out string discount) {
        string clean = (text ?? "").Trim();
        if (clean.Length > 4096) throw new ArgumentException("La solicitud es demasiado larga.");
        // Text with the header is the three-line form, and removing \r lets text with Windows line
        // endings still split into three lines; anything else is taken whole as a machine id with
        // no discount.
        if (clean.StartsWith("Solicitud de licencia Órbita", StringComparison.Ordinal)) {
            string[] lines = clean.Replace("\r", "").Split('\n');
            if (lines.Length != 3 || lines[0] != "Solicitud de licencia Órbita" || !lines[1].StartsWith("PC: ", StringComparison.Ordinal) || !lines[2].StartsWith("Descuento: ", StringComparison.Ordinal))
                throw new ArgumentException("La solicitud no es válida. Pedí que la vuelvan a copiar desde Órbita.");
            // 4 and 11 are the lengths of the "PC: " and "Descuento: " prefixes.
            machine = OrbitaLicensing.NormalizeMachine(lines[1].Substring(4));
            discount = Discount(lines[2].Substring(11));
            return;
        }
        machine = OrbitaLicensing.NormalizeMachine(clean);
        discount = "";
    }
}
