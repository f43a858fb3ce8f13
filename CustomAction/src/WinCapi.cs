using System;
using System.Runtime.InteropServices;

namespace CustomAction
{
    /// <summary>
    /// P/Invoke declarations for the crypt32 certificate-store calls used by the installer to check
    /// for a publisher certificate.
    /// </summary>
    public class WinCapi
    {
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertOpenSystemStore(IntPtr hCryptProv, string storename);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// Returns a certificate context or IntPtr.Zero when nothing matches; a non-null result
        /// must be released with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string pszFindString,
            IntPtr pPrevCertCntxt
            );

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);
    }
}
