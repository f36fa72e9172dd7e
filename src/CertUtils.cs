/*
 * The program's certificate for the wss server on 127.0.0.1, read from the PFX file that is copied
 * beside the executable.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace solriVikPluginRunner
{
    public static class CertUtils
    {
        public static X509Certificate2 LoadCertificate()
        {
            return new X509Certificate2(Path.Combine(Path.GetDirectoryName(typeof(CertUtils).Assembly.Location), "127.0.0.1.pfx"), "");
        }
    }
}
