/// <summary>
/// Checks licence verification, the clock-rollback guard, machine-code normalising, request text
/// and the online trial against two fixed machine codes. Every file written here has a placeholder
/// signature, so each VerifyFile call must fail, and the cases differ only in the error message
/// returned.
/// </summary>
public class LicenceTests
{
    static readonly string Pc = "ORBPC1" + new string('A', 40), OtherPc = "ORBPC1" + new string('B', 40);

    // No key exists here, so every file carries a made-up signature and must be refused.
    static string File(string machine, long expires, string customer = "Ana")
    {
        var path = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N") + ".orbita-license");
        // Issued is one day before now, and each case supplies Expires.
        System.IO.File.WriteAllText(path, $$"""{"Version":2,"Product":"orbita-desktop","Id":"L-1","Machine":"{{machine}}","Customer":"{{customer}}","Issued":{{OrbitaLicensing.UnixNow() - 86400}},"Expires":{{expires}},"Signature":"{{Convert.ToBase64String(new byte[384])}}"}""");
        return path;
    }

    [Fact]
    public void VerifyFileRefusesEachFaultWithItsOwnMessage()
    {
        long later = OrbitaLicensing.UnixNow() + 86400;
        var errors = new List<string>();
        // The four cases are a missing file, another customer, another machine and an expiry ten
        // seconds ago, and the messages are matched below in this order.
        foreach (var path in new[] { "/nonexistent/license.orbita-license", File(Pc, later, "Otro"), File(OtherPc, later), File(Pc, OrbitaLicensing.UnixNow() - 10) })
        {
            Assert.False(OrbitaLicensing.VerifyFile(path, Pc, out var license, out var error));
            Assert.Null(license);
            errors.Add(error);
        }
        Assert.Contains("No se encontró", errors[0]);
        Assert.Contains("firma", errors[1]);
        Assert.Contains("otra PC", errors[2]);
        Assert.Contains("venció", errors[3]);
    }

    [Fact]
    public void StillValidUsesMonotonicTimeWhenTheClockWasSetBack()
    {
        long now = OrbitaLicensing.UnixNow();
        var license = new OrbitaLicenseData { Version = 2, Product = "orbita-desktop", Id = "trial", Machine = Pc, Issued = now - 100, Expires = now + 1000 };
        // The same wall-clock value passes with 10 and fails with 2000 as the third argument, the
        // expiry being 1000 seconds off. So that count alone can end a licence, and a null licence
        // is refused.
        Assert.True(OrbitaLicensing.StillValid(license, now, 10, out _));
        Assert.False(OrbitaLicensing.StillValid(license, now, 2000, out var error));
        Assert.Contains("terminó", error);
        Assert.False(OrbitaLicensing.StillValid(null!, now, 0, out _));
    }

    [Fact]
    public void MachineCodeAndRequestText()
    {
        // Normalising trims, upper-cases and drops the dash after the prefix, and a G in the code
        // is refused.
        Assert.Equal(Pc, OrbitaLicensing.NormalizeMachine(" orbpc1-" + new string('a', 40) + " "));
        Assert.Throws<ArgumentException>(() => OrbitaLicensing.NormalizeMachine("ORBPC1" + new string('G', 40)));
        // A blank discount gives just the code, a discount is trimmed and upper-cased into three
        // lines, and a discount starting with = is refused.
        Assert.Equal(Pc, OrbitaLicenseRequest.Format(Pc, " "));
        Assert.Equal("Solicitud de licencia Órbita\nPC: " + Pc + "\nDescuento: NOVA", OrbitaLicenseRequest.Format(Pc, " nova "));
        Assert.Throws<ArgumentException>(() => OrbitaLicenseRequest.Format(Pc, "=1+1"));
    }

    [Fact]
    public void OnlineTrialIsUnavailable()
    {
        Assert.False(OrbitaOnlineTrial.Open(Pc, out var license, out var error));
        Assert.Null(license);
        Assert.Contains("todavía no está disponible", error);
    }
}
