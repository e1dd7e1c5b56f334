using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

// Compiled into the app and also shipped as a resource, so the table engine can load it with
// Add-Type under Windows PowerShell 5.1 together with LicensePublicKey.cs: C# 5 syntax and
// framework assemblies only (System.Runtime.Serialization, System.Xml), nothing from WPF.

/// <summary>
/// A licence as stored in a licence file: JSON with these members, signed by the vendor.
/// Trials build the same data in memory, without a signature.
/// </summary>
[DataContract]
public sealed class OrbitaLicenseData {
    [DataMember] public int Version { get; set; }
    [DataMember] public string Product { get; set; }
    [DataMember] public string Id { get; set; }
    [DataMember] public string Machine { get; set; }
    [DataMember] public string Customer { get; set; }
    [DataMember] public long Issued { get; set; }
    [DataMember] public long Expires { get; set; }
    [DataMember] public string Signature { get; set; }
}

public static partial class OrbitaLicensing {
    private const string Prefix = "ORBPC1";

    public static long UnixNow() {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// The PC code is "ORBPC1" and the SHA-1 of the Windows installation id. The 64-bit registry
    /// view is read so that a 32-bit PowerShell gets the same code as the app.
    /// </summary>
    public static string MachineCode() {
        string id;
        using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
        using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            id = key == null ? null : key.GetValue("MachineGuid") as string;
        if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("No se pudo obtener el código de esta PC.");
        using (SHA1 hash = SHA1.Create())
            return Prefix + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(id.Trim().ToUpperInvariant()))).Replace("-", "");
    }

    /// <summary>
    /// Accepts the code with any case, spaces or dashes, so a code copied with separators still
    /// matches. Returns the bare upper-case form; throws ArgumentException for anything else.
    /// </summary>
    public static string NormalizeMachine(string machine) {
        string text = (machine ?? "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^" + Prefix + "[0-9A-F]{40}$"))
            throw new ArgumentException("El código de PC no es válido. Copialo otra vez desde Órbita.");
        return text;
    }

    public static string DefaultLicensePath() {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.orbita-license");
    }

    /// <summary>
    /// Field checks run before the signature so that each refusal names its cause; every field is
    /// still covered by the signature.
    /// </summary>
    public static bool VerifyFile(string path, string machine, out OrbitaLicenseData license, out string error) {
        license = null;
        try {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                error = "No se encontró el archivo de licencia.";
                return false;
            }
            OrbitaLicenseData data;
            using (FileStream stream = File.OpenRead(path))
                data = (OrbitaLicenseData)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OrbitaLicenseData)).ReadObject(stream);
            if (data == null || data.Version != 2 || data.Product != "orbita-desktop") {
                error = "El archivo no es una licencia de esta versión de Órbita.";
                return false;
            }
            if (string.IsNullOrEmpty(machine) || NormalizeMachine(data.Machine) != NormalizeMachine(machine)) {
                error = "La licencia es de otra PC. Enviá el código de esta PC para pedir la tuya.";
                return false;
            }
            if (!ValidatePeriod(data, UnixNow(), out error)) return false;
            if (!VerifySignature(data)) {
                error = "La firma de la licencia no es válida. Usá el archivo tal como lo recibiste.";
                return false;
            }
            license = data;
            error = "";
            return true;
        } catch (Exception ex) {
            // Only storage, access, format and crypto faults become a refusal; anything else
            // propagates.
            if (!(ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException ||
                ex is System.Xml.XmlException || ex is FormatException || ex is ArgumentException || ex is CryptographicException)) throw;
            error = "No se pudo leer el archivo de licencia: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// RSA SHA-256 PKCS#1 over the fields joined by "|" with invariant numbers, in this order;
    /// the vendor's generator must build the same string.
    /// </summary>
    private static bool VerifySignature(OrbitaLicenseData data) {
        if (string.IsNullOrEmpty(data.Signature)) return false;
        string payload = string.Join("|", new string[] { data.Version.ToString(CultureInfo.InvariantCulture), data.Product, data.Id ?? "",
            data.Machine, data.Customer ?? "", data.Issued.ToString(CultureInfo.InvariantCulture), data.Expires.ToString(CultureInfo.InvariantCulture) });
        using (RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider()) {
            publicKey.PersistKeyInCsp = false;
            publicKey.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(OrbitaLicensePublicKey.Modulus),
                Exponent = Convert.FromBase64String(OrbitaLicensePublicKey.Exponent) });
            return publicKey.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(data.Signature));
        }
    }

    /// <summary>
    /// Valid from Issued (300 seconds of clock tolerance, as for the trial) until before Expires.
    /// Sets error to "" on success.
    /// </summary>
    public static bool ValidatePeriod(OrbitaLicenseData license, long now, out string error) {
        bool trial = license.Id == "trial" || license.Id == "online-trial";
        if (license.Issued > now + 300) {
            error = "Revisá la fecha de Windows: es anterior a la fecha de la licencia.";
            return false;
        }
        if (now >= license.Expires) {
            error = trial
                ? "La prueba de 3 días terminó. Activá una licencia para continuar. Tus datos se conservan."
                : "La licencia venció el " + DateTimeOffset.FromUnixTimeSeconds(license.Expires).ToLocalTime().ToString("dd/MM/yyyy") + ". Renovala para seguir usando Órbita.";
            return false;
        }
        error = "";
        return true;
    }

    /// <summary>
    /// The later of the wall clock and start plus monotonic elapsed time is used, so setting the
    /// clock back does not extend a licence. An online trial must also pass its own server check.
    /// </summary>
    public static bool StillValid(OrbitaLicenseData license, long started, double elapsedSeconds, out string error) {
        if (license == null) {
            error = "No hay una licencia activa.";
            return false;
        }
        if (!ValidatePeriod(license, Math.Max(UnixNow(), started + (long)elapsedSeconds), out error)) return false;
        if (license.Id != "online-trial") return true;
        // Without an implementation (the engine's copy) the online trial stays refused.
        bool online = false;
        error = "La prueba online solo se valida dentro de Órbita.";
        CheckOnlineTrial(license.Machine, ref online, ref error);
        return online;
    }

    static partial void CheckOnlineTrial(string machine, ref bool valid, ref string error);
}
