/*
 * Checks that the certificate update thread installs a new certificate delivered through
 * TheProgram.TransferFile and keeps that certificate when later bytes are not a valid transfer
 * file. The test sets TransferFile, then polls the status parameters the update thread writes
 * until they reach the expected value, and compares the served certificate and the certificate
 * file on disk. The finally block puts back StartTransferFile and waits for OK before clearing
 * TransferFile, so the next test starts from that state.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using lanlalixDispatcherService;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    public class TlsCertTests
    {
        public TlsCertTests()
        {
            TheProgram.Start();
        }

        /// <summary>
        /// Polls until the last check status equals the given enum value, compared as its int.
        /// </summary>
        private static void WaitForCheckStatus(HttpsTlsCertificateManager.TlsCertStatus status)
        {
            TheProgram.WaitFor(() =>
            {
                try
                {
                    return ParameterManager.TlsCertLastCheckStatus == (int)status;
                }
                catch (System.FormatException)
                {
                    return false;   // read while the update thread writes it
                }
            }, "TlsCertLastCheckStatus " + status);
        }

        [Fact]
        public void UpdateThreadTakesANewCertificateAndRefusesACorruptOne()
        {
            X509Certificate2 newCert;
            // The bytes are kept in newFile so the certificate file on disk can be compared with
            // them byte for byte.
            byte[] newFile = TheProgram.TransferFile = TheProgram.MakeTransferFile(out newCert);
            try
            {
                WaitForCheckStatus(HttpsTlsCertificateManager.TlsCertStatus.OK);
                // A status of OK alone is not enough here: the info text must also read "ok"
                // before the served certificate is checked.
                TheProgram.WaitFor(() => ParameterManager.TlsCertLastCheckStatusInfo == "ok", "TlsCertLastCheckStatusInfo ok");
                Assert.Equal(newCert.Thumbprint, TheProgram.ServedCertificate().Thumbprint);
                Assert.Equal(newFile, File.ReadAllBytes(HttpsTlsCertificateManager.Instance.TlsCertificateFilePath));

                TheProgram.TransferFile = Encoding.ASCII.GetBytes("no transfer file");
                WaitForCheckStatus(HttpsTlsCertificateManager.TlsCertStatus.ErrorSetup);
                // Seeing ErrorSetup once does not show that a full check has run on these bytes.
                // Waiting for the check time to change and then for ErrorSetup again does, and
                // after that the new certificate must still be served and stored.
                string firstCheck = ParameterManager.TlsCertLastCheckDateTime;
                TheProgram.WaitFor(() => ParameterManager.TlsCertLastCheckDateTime != firstCheck, "the next check");
                WaitForCheckStatus(HttpsTlsCertificateManager.TlsCertStatus.ErrorSetup);
                Assert.Equal(newCert.Thumbprint, TheProgram.ServedCertificate().Thumbprint);
                Assert.Equal(newFile, File.ReadAllBytes(HttpsTlsCertificateManager.Instance.TlsCertificateFilePath));
            }
            finally
            {
                TheProgram.TransferFile = TheProgram.StartTransferFile;
                WaitForCheckStatus(HttpsTlsCertificateManager.TlsCertStatus.OK);
                TheProgram.TransferFile = null;
            }
        }
    }
}
