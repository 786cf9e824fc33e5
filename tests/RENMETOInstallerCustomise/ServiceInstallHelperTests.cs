/*
 * Checks two ServiceInstallHelper calls against what they leave on the machine: a MIME map in
 * applicationHost.config and a certificate in the local machine's personal store. Both tests read
 * the result back themselves instead of relying only on return values. The certificate test
 * removes what it added, so a rerun starts from the same store.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using RENMETO.Installer.Customise.InstallHelper;
using Xunit;

namespace Tests.RENMETOInstallerCustomise
{
    public class ServiceInstallHelperTests
    {
        [Fact]
        public void IISAddMIMEAddsAMapOnce()
        {
            TestMachine.NewApplicationHostConfig();

            ServiceInstallHelper.IISAddMIME("Default Web Site", ".xap", "application/x-silverlight-app");
            // The second call differs only in the case of the extension and in the MIME type. A
            // single map with the first call's values shows that the duplicate check ignores case
            // and leaves the existing map unchanged.
            ServiceInstallHelper.IISAddMIME("Default Web Site", ".XAP", "application/octet-stream");

            XmlDocument config = new XmlDocument();
            config.Load(TestMachine.ApplicationHostConfig);
            // The location path is the site name exactly as passed, with no leading slash.
            XmlNodeList maps = config.SelectNodes("/configuration/location[@path='Default Web Site']/system.webServer/staticContent/mimeMap");
            Assert.Equal(1, maps.Count);
            Assert.Equal(".xap", ((XmlElement)maps[0]).GetAttribute("fileExtension"));
            Assert.Equal("application/x-silverlight-app", ((XmlElement)maps[0]).GetAttribute("mimeType"));
        }

        [Fact]
        public void InstallSSLCertificateImportsTheFileIntoTheMachineStore()
        {
            // A self-signed certificate for CN=localhost, made for this test.
            byte[] certificate = Convert.FromBase64String("MIICBjCCAW+gAwIBAgIUJFQrcTpX5d+B2odxvXP9v4jrlJgwDQYJKoZIhvcNAQELBQAwFDESMBAGA1UEAwwJbG9jYWxob3N0MCAXDTI2MTIxNDA2MTY0MVoYDzIxMjYxMTIwMDYxNjQxWjAUMRIwEAYDVQQDDAlsb2NhbGhvc3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALVnL6J15kE5a262Gy6i6AqTcQEY9BWSES/xbNR7Rw1ACj/hTuV7zWVuJpOuwmwjhqTIL5lQ/rk2T4XmqxzflcF8Xhc1d48+debq8jRzdGXIcxMhl8R5Q+PhrD0wMjcR0Nfi0g8xrkmmO/YpNkTaUQyFjfgwG5h78khNy9pBReQVAgMBAAGjUzBRMB0GA1UdDgQWBBRIUmNCdCL0UTsmWw9WOMm2qywYwTAfBgNVHSMEGDAWgBRIUmNCdCL0UTsmWw9WOMm2qywYwTAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBABmIofmF5+eswM3XAcgxAk81RqX6HzPjDavzmBsnr3Zj+x5ms/4Kqiqdutl20KKU/T0dlya9ArVJJhxyFc+TmAQlzChWZoMSRwj2siPOdd2tlsxiRAMK0nGtWChSM7pm01KC9AYrHw2W/h+NPQS84wvZYEDjdl7h2g7l0zHFzsTh");
            string path = Path.Combine(TestMachine.Root, "localhost.cer");
            File.WriteAllBytes(path, certificate);

            // The thumbprint search below confirms that the true result matches a certificate
            // actually present in LocalMachine My, not just a reported success.
            Assert.True(ServiceInstallHelper.InstallSSLCertificate(path));
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, "5374D51F8D5C3767FC97A17BBB06755CD496B5AD", false);
                Assert.Equal(1, found.Count);
                // Removing the imported certificate leaves the store as it was, so a rerun again
                // finds exactly one match.
                store.Remove(found[0]);
            }

            // A path with no file behind it must give false rather than throw.
            Assert.False(ServiceInstallHelper.InstallSSLCertificate(Path.Combine(TestMachine.Root, "missing.cer")));
        }
    }
}
