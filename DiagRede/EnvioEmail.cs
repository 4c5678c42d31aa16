/*
 * Sends one result folder by e-mail through SMTP (System.Net.Mail). The settings are keys in the
 * per-user config.ini: EmailServidor, EmailPorta, EmailSsl (sim/não), EmailUsuario, EmailSenha,
 * EmailRemetente, EmailPara (one or more addresses, comma-separated) and EmailAutomatico (sim: the
 * monitor sends each result when it ends). The message carries the report's conclusion and
 * relatorio.html attached.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace DiagRede
{
    public static class EnvioEmail
    {
        public static bool Configurado { get { return Pastas.Config("EmailServidor", "") != "" && Pastas.Config("EmailPara", "") != ""; } }
        public static bool Automatico { get { return Pastas.Config("EmailAutomatico", "") == "sim"; } }

        public static string Enviar(string pasta)
        {
            if (!Configurado) throw new Exception("e-mail não configurado (EmailServidor e EmailPara no config.ini).");
            if (string.IsNullOrEmpty(pasta) || !File.Exists(Path.Combine(pasta, "amostras.csv")))
                throw new Exception("a pasta não tem resultado: " + pasta);
            string local = Pastas.Config("Local", "");
            string resumo = Path.Combine(pasta, "resumo.ini");
            if (File.Exists(resumo))
                foreach (string l in File.ReadAllLines(resumo, Encoding.UTF8))
                    if (l.StartsWith("Local=")) local = l.Substring(6);
            Analise a = ResultadoSalvo.Ler(pasta).Analisar();
            string html = Path.Combine(pasta, "relatorio.html");
            if (!File.Exists(html)) html = Relatorio.SalvarDaPasta(pasta, local);

            string para = Pastas.Config("EmailPara", "");
            string usuario = Pastas.Config("EmailUsuario", "");
            string de = Pastas.Config("EmailRemetente", usuario != "" ? usuario : "nortetor-inspect@localhost");
            int porta;
            if (!int.TryParse(Pastas.Config("EmailPorta", "587"), out porta)) porta = 587;
            using (var msg = new MailMessage())
            using (var smtp = new SmtpClient(Pastas.Config("EmailServidor", ""), porta))
            {
                msg.From = new MailAddress(de);
                msg.To.Add(para);
                msg.Subject = "NORTETOR Inspect - " + (local != "" ? local + " - " : "")
                    + (a.Vazia ? Path.GetFileName(pasta) : a.Inicio.ToString("dd/MM HH:mm") + " a " + a.Fim.ToString("dd/MM HH:mm"));
                msg.SubjectEncoding = msg.BodyEncoding = new UTF8Encoding(false);
                msg.Body = Relatorio.Conclusao(a) + "\r\n\r\nO relatório completo segue em anexo (relatorio.html).\r\n\r\nNORTETOR Inspect - " + Environment.MachineName;
                msg.Attachments.Add(new Attachment(html, "text/html"));
                smtp.EnableSsl = Pastas.Config("EmailSsl", "") == "sim";
                if (usuario != "") smtp.Credentials = new NetworkCredential(usuario, Pastas.Config("EmailSenha", ""));
                smtp.Send(msg);
            }
            return "E-mail enviado para " + para + ".";
        }
    }
}
