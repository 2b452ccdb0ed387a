using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace WebApiCommon
{
    public static class MailHelper
    {
        /// <summary>
        /// Sends through the SMTP host; when the setting MailPickupFolder is set, the mail is
        /// written as an .eml file to that folder instead.
        /// </summary>
        public static void Send(string from, string password, string smtpHost, string[] to, string subject, string body)
        {
            using (var smtp = new SmtpClient(smtpHost) { Credentials = new NetworkCredential(from, password) })
            using (var mail = new MailMessage { From = new MailAddress(from), Subject = subject, Body = body, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 })
            {
                var pickup = ConfigurationManager.AppSettings["MailPickupFolder"];
                if (!string.IsNullOrEmpty(pickup))
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtp.PickupDirectoryLocation = Directory.CreateDirectory(pickup).FullName;
                }
                foreach (var address in to)
                {
                    mail.To.Add(address);
                }
                smtp.Send(mail);
            }
        }
    }
}
