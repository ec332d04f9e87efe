/*
 * Installs a process-wide server-certificate callback through ServicePointManager. Enable records
 * the current log task id and builds a validator, whose constructor replaces the global callback.
 * Each check accepts only when there are no SSL policy errors, and it logs under the recorded task
 * id.
 */
using LandaRia;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace TallaRen
{
    public class CertificatePolicyValidator
    {
        private const string ModuleName = "CertificatePolicyValidator";
        private string m_SubjectName;

        public CertificatePolicyValidator(string SubjectName)
        {
            m_SubjectName = SubjectName;
            // Replaces any earlier callback, so the most recently constructed validator decides
            // for every connection.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors SSLError)
        {
            bool acceptCertificate = false;
            string PriorLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            // The caller's task id is swapped out for logging and restored before returning.
            SPIBaseSource.cSPI.LogTaskId = CertLogTaskId;
            acceptCertificate = (SSLError == SslPolicyErrors.None);
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                    "ValidateServerCertificate={0} for Subject={1}",
                    acceptCertificate, m_SubjectName), true);
            }
            SPIBaseSource.cSPI.LogTaskId = PriorLogTaskId;
            return acceptCertificate;
        }

        /// <summary>
        /// Keeps a reference to the current validator alongside the global delegate.
        /// </summary>
        private static CertificatePolicyValidator s_CurrentPolicy = null;
        private static string CertLogTaskId = null;

        public static void Enable(string SubjectName)
        {
            CertLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            s_CurrentPolicy = new CertificatePolicyValidator(SubjectName);
        }
    }
}
