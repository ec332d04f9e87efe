using System;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using LandaRia;

namespace SPIEMailLib
{
    /// <summary>
    /// Sends one e-mail message through an SMTP server (System.Net.Mail), with the sender,
    /// reply address, server, port and credentials of an SMTP profile.
    /// </summary>
    public class SendEMail : IDisposable
    {
        const string ModuleName = "SendEMail";

        private readonly SPIBase m_cSPI;
        private SmtpClient m_Client;

        /// <summary>Also send a copy of the message to the sender.</summary>
        public bool CopyToSender { get; set; } = true;

        /// <summary>Use SSL (STARTTLS) with the SMTP server.</summary>
        public bool EnableSsl { get; set; } = false;

        public SendEMail(SPIBase cSPI)
        {
            m_cSPI = cSPI;
        }

        /// <summary>True when Address is one e-mail address in name@domain form.</summary>
        public static bool IsValidEMailFormat(string Address)
        {
            if (string.IsNullOrWhiteSpace(Address))
                return false;
            return Regex.IsMatch(Address.Trim(), @"^[^@\s<>(),;:""]+@[^@\s<>(),;:""]+\.[^@\s<>(),;:""]+$");
        }

        /// <summary>
        /// Sends Body with Subject to the addresses in ToAddresses and CcAddresses (separated by ';' or
        /// ','), from SenderAddress/SenderName, through SmtpServer:SmtpPort; the credentials are used when
        /// SmtpUser is set; Attachments names files separated by ';'. Returns false with the error in Err
        /// and, for an SMTP failure, its status code in GlobalError.
        /// </summary>
        public bool SendEmail(ref string Err, string Body, string ToAddresses, string CcAddresses, string Subject,
            string SenderAddress, string SenderName, string ReplyAddress, string SmtpServer, string SmtpUser,
            string SmtpPassword, int SmtpPort, string Attachments, ref int GlobalError)
        {
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".SendEmail") ?? 0;
                Err = "";
                GlobalError = 0;
                using (MailMessage lMsg = new MailMessage())
                {
                    lMsg.From = new MailAddress(SenderAddress, SenderName ?? "");
                    AddAddresses(lMsg.To, ToAddresses);
                    AddAddresses(lMsg.CC, CcAddresses);
                    if (CopyToSender)
                        lMsg.Bcc.Add(lMsg.From);
                    if (!string.IsNullOrEmpty(ReplyAddress))
                        lMsg.ReplyToList.Add(ReplyAddress);
                    lMsg.Subject = Subject ?? "";
                    lMsg.Body = Body ?? "";
                    foreach (string lFile in (Attachments ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        lMsg.Attachments.Add(new Attachment(lFile.Trim()));

                    m_Client?.Dispose();
                    m_Client = new SmtpClient(SmtpServer, SmtpPort > 0 ? SmtpPort : 25) { EnableSsl = EnableSsl };
                    if (!string.IsNullOrEmpty(SmtpUser))
                        m_Client.Credentials = new NetworkCredential(SmtpUser, SmtpPassword ?? "");
                    m_Client.Send(lMsg);
                }
                return true;
            }
            catch (SmtpException Exc)
            {
                // Several refused recipients come as one exception whose inner ones carry the status.
                SmtpFailedRecipientException[] lInner = (Exc as SmtpFailedRecipientsException)?.InnerExceptions;
                GlobalError = (int)(lInner != null && lInner.Length > 0 ? lInner[0].StatusCode : Exc.StatusCode);
                Err = SPIException.SPI_ExceptionMessage(Exc);
                return false;
            }
            catch (Exception Exc)
            {
                GlobalError = -1;
                Err = SPIException.SPI_ExceptionMessage(Exc);
                return false;
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        private static void AddAddresses(MailAddressCollection List, string Addresses)
        {
            foreach (string lAddr in (Addresses ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (lAddr.Trim().Length > 0)
                    List.Add(lAddr.Trim());
        }

        public void Dispose()
        {
            m_Client?.Dispose();
            m_Client = null;
        }
    }
}
