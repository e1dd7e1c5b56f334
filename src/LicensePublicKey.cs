public static class OrbitaLicensePublicKey
{
    // Safe to publish: this modulus can verify, but cannot forge, an Orbita license.
    public const string Modulus = "rp5HyDdeh6I8Rt1yNH6FqfwzVbdOkVqrb2IfzhnYlDiHySb9AAlC85NHo9eRpDEU7EzqkhTWpQou3fdUuFKOXvAdXn1zGcZAezJPKCqJfJtS9SYtuQLfVtAi4JYJ3TtiByuLUZ6w5LX5b6qB9DkWPpEhOsHTlKDYtt3uo6kuLzSjMrn2z6z0W/axr9TLWidesq09QhpjGsVozSZpSoEt/tNMKnpsayzuDezflqw59Y/c0Zy05z5yVFHSIsDOXlBkCAfcuRAMq4MOzj9149oB6UWPCHeCDKJb0qnRoYiU5GdmwfFLo3xdrjTgpRwbE1Iezs0TGdOkQs8hBfaCR752xA+IsExr4Zg+uTf+7gn1y684j2ZJzqDB7h0pKm7UaUIu68FYuwbR6PmMVIOilbMQcVeUo9ojFaTGIdOFBkA++QY2C74w8S5Ek+0Hyqck8foMiHnBOhE5X4YednIfDs28F6wrd+T2uZqR9p+IJTBwzSdSeMktG5NU3TUU5Py7M6DR";
    /// <summary>
    /// The modulus and exponent are base64, and this exponent encodes 65537.
    /// </summary>
    public const string Exponent = "AQAB";
}
