// Stand-in for the maker's e-mail library (not served by any registry): only the members this
// program calls. It renders EmailTemplates/<template>/index.html from the content root, putting each
// (::KEY::) of the data in place (unfilled keys empty), and sends it over SMTP with SmtpConfiguration.Settings.
using System.Net;
using System.Net.Mail;
using Newtonsoft.Json.Linq;
using TormeVan.Settings;

namespace Syridor.CodeKnight.Email
{
    public class SmtpSettings
    {
        public string Host { get; set; }
        public int smtpPort { get; set; } = 25;
        public bool useSSL { get; set; }
        public string smtpNoReplyUser { get; set; }
        public string smtpNoReplyPass { get; set; }
        public string smtpFromUser { get; set; }
    }

    public static class SmtpConfiguration
    {
        public static SmtpSettings Settings { get; set; } = new();
    }

    public static class EmailManager
    {
        public static bool SendEmailWithTemplate(List<string> to, string subject, string template, JObject data)
        {
            var body = File.ReadAllText(Path.Combine(StaticHostingEnvironment.WebHostEnvironment.ContentRootPath,
                "EmailTemplates", template, "index.html"));
            foreach (var property in data.Properties())
                body = body.Replace("(::" + property.Name + "::)", property.Value.ToString());
            // One template serves callers with different keys: the keys a caller leaves out render empty.
            body = System.Text.RegularExpressions.Regex.Replace(body, @"\(::\w+::\)", "");

            var settings = SmtpConfiguration.Settings;
            using var client = new SmtpClient(settings.Host, settings.smtpPort) { EnableSsl = settings.useSSL };
            if (!string.IsNullOrEmpty(settings.smtpNoReplyUser))
                client.Credentials = new NetworkCredential(settings.smtpNoReplyUser, settings.smtpNoReplyPass);
            using var mail = new MailMessage { From = new MailAddress(settings.smtpFromUser), Subject = subject, Body = body, IsBodyHtml = true };
            to.ForEach(mail.To.Add);
            client.Send(mail);
            return true;
        }
    }
}
