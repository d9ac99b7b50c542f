/*
 * Plain data holder for one certificate's details: an integer Index plus strings for status, type,
 * subject, issuer, serial number, algorithm, validity bounds, public key info and fingerprint,
 * none of them parsed or checked.
 */
namespace BriviBex
{
    public class MivolixJSONPICSCertificateInfo
    {
       public int Index { get; set; }
       public string Status { get; set; }
       public string Type { get; set; }
       public string Subject { get; set; }
       public string Issuer { get; set; }
       public string SerialNumber { get; set; }
       public string SignatureAlgorithm { get; set; }
       public string ValidFrom { get; set; }
       public string ValidTo { get; set; }
       public string SubjectPublicKeyInfo { get; set; }
       public string FingerPrint { get; set; }
    }
}
