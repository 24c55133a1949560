using System.Collections.Generic;
using System.Net.Mail;

namespace LorveNo.Infrastructure.Email
{
    /// <summary>
    /// Sends HTML emails through an SMTP server. The start sets Host, Port and Sender from the
    /// "Smtp" configuration section; the defaults point at this machine.
    /// </summary>
    public static class EmailUtil
    {
        public static string Host { get; set; } = "127.0.0.1";
        public static int Port { get; set; } = 25;
        public static string Sender { get; set; } = "lorveno@localhost";

        /// <summary>
        /// Sends one message to each address in to, so an empty list sends nothing.
        /// </summary>
        public static void SendEmails(string body, string subject, List<string> to)
        {
            using (var client = new SmtpClient(Host, Port))
            {
                foreach (var address in to)
                {
                    using (var message = new MailMessage(Sender, address, subject, body))
                    {
                        message.IsBodyHtml = true;
                        client.Send(message);
                    }
                }
            }
        }
    }
}
