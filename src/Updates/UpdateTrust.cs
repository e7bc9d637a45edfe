/*
 * Holds the update server origin and an RSA public key in the XML format that RSA.FromXmlString
 * reads.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace ThreadsWriter.Updates {
 public static class UpdateTrust {
  /// <summary>
  /// Const values are copied into calling assemblies at build time, so changing one needs those
  /// assemblies rebuilt.
  /// </summary>
  public const string Origin="https://app-updates.example";
  /// <summary>
  /// The key has only a modulus and an exponent, with no private parts. It can verify signatures
  /// but cannot create them.
  /// </summary>
  public const string PublicKey="<RSAKeyValue><Modulus>0/qrA6UwhyX2BreyGOLYjsCUb+nz3haEGVbIE0LQmgyQIWvZqE6cDGCEL7yZZNJQZolKV7DPhvx416UfxLfrP8zXw6MaDmj9HIPyFotNj/0+od1fKSQaG5uQsDVb/RjpMssOkK9qXXP0yV2QBzrojiau/gwL5IefTNLesGGYnmkRxTelj5SWskPA3JJbs+Z25zvIE6CaUpqQOsOtPyIXcMr4YNPmnBorP+S+lS7MSvqr2OfxGaDYK01X1PykLR3Zr+zFrCUsg3ZHJpFonKsEklWDbHyHszStG0xZHyRx+/UaQJPt3N0T09dplVS91lqxcCPPWM2aSqFNrQK5Dh3sz2kDLBou8hpfK2GXi56XJXEytZgg5/fOqSTrD9qx4fcApsVP8FXsIkbALiZuK1912paLxyiKDjHPS+oRUzsyv3fHvDkQZeTOK/L0h+k/LvZAjP/3SljToHwd2q6flPIVT3uWvfpp5yiSe00JJFW6D+bmsE8KjsgjITvya5e3FNXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
}
