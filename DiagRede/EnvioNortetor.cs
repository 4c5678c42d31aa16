/*
 * Talks to the NORTETOR IA server over HTTP. The address and token live under NortetorUrl and
 * NortetorToken, in the per-user config.ini and in the machine-wide file; Configurar writes the
 * per-user one, ConfigurarMaquina (--configurar-agente, the installer) the machine-wide one, and
 * ModoServico (the agent service) reads only the machine-wide one. Enviar sends one
 * result folder and marks it with enviado.txt; EnviarPendentes sends every folder left behind.
 * Requisicao is the single HTTP call that every caller goes through, with the token as a Bearer
 * header; a reply outside 2xx is returned as its status code, only a network failure throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DiagRede
{
    public static class EnvioNortetor
    {
        // Serviço do agente: só lê o arquivo da máquina (config-servico.ini)
        public static bool ModoServico;

        public static string Url { get { return Ler("NortetorUrl"); } }
        public static string Token { get { return Ler("NortetorToken"); } }
        public static bool Configurado { get { return Url != "" && Token != ""; } }

        static string Ler(string chave)
        {
            if (ModoServico) return Pastas.ConfigMaquina(chave, "");
            string v = Pastas.Config(chave, "");
            return v != "" ? v : Pastas.ConfigMaquina(chave, "");
        }

        public static void Configurar(string url, string token)
        {
            Pastas.GravarConfig("NortetorUrl", (url ?? "").Trim().TrimEnd('/'));
            Pastas.GravarConfig("NortetorToken", (token ?? "").Trim());
        }

        public static void ConfigurarMaquina(string url, string token)
        {
            Pastas.GravarConfigMaquina("NortetorUrl", (url ?? "").Trim().TrimEnd('/'));
            Pastas.GravarConfigMaquina("NortetorToken", (token ?? "").Trim());
        }

        // Reinstalação sem endereço (autoatualização): só garante a pasta, mantém o que já está salvo.
        public static void PrepararConfigMaquina()
        {
            Directory.CreateDirectory(Pastas.RaizMaquina);
        }

        public static string Testar(string url, string token)
        {
            string txt;
            int sc = Requisicao("GET", (url ?? "").Trim().TrimEnd('/') + "/api/inspect/token", (token ?? "").Trim(), null, 15000, out txt);
            if (sc != 200) throw new Exception(Campo(txt, "erro") ?? ("o servidor respondeu " + sc + "."));
            string nome = Campo(txt, "nome");
            return "Conectado ao NORTETOR IA" + (string.IsNullOrEmpty(nome) ? "." : " (" + nome + ").");
        }

        public static void Enviar(string pasta)
        {
            string resumo = Path.Combine(pasta, "resumo.ini");
            if (!File.Exists(resumo)) throw new Exception("a pasta não tem resultado (resumo.ini): " + pasta);
            var campos = new List<string>();
            string local = Pastas.Config("Local", "");
            foreach (string l in File.ReadAllLines(resumo, Encoding.UTF8))
            {
                int i = l.IndexOf('=');
                if (i <= 0) continue;
                if (l.Substring(0, i) == "Local") local = l.Substring(i + 1);
                campos.Add(Json(l.Substring(0, i)) + ":" + Json(l.Substring(i + 1)));
            }
            string corpo = "{\"computador\":" + Json(Environment.MachineName) + ",\"local\":" + Json(local)
                + ",\"pasta\":" + Json(Path.GetFileName(Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar)))
                + ",\"resumo\":{" + string.Join(",", campos.ToArray()) + "}"
                + ",\"diagnostico\":" + Json(LerTexto(Path.Combine(pasta, "diagnostico.txt")))
                + ",\"relatorio\":" + Json(LerTexto(Path.Combine(pasta, "relatorio.html"))) + "}";
            string txt;
            int sc = Requisicao("POST", Url + "/api/inspect/resultado", Token, corpo, 60000, out txt);
            if (sc < 200 || sc > 299) throw new Exception(Campo(txt, "erro") ?? ("o servidor respondeu " + sc + "."));
            File.WriteAllText(Path.Combine(pasta, "enviado.txt"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  " + Url, Encoding.UTF8);
        }

        public static string EnviarPendentes()
        {
            int n = 0;
            if (Directory.Exists(Pastas.Raiz))
                foreach (string pasta in Directory.GetDirectories(Pastas.Raiz))
                {
                    if (!File.Exists(Path.Combine(pasta, "resumo.ini")) || File.Exists(Path.Combine(pasta, "enviado.txt"))) continue;
                    Enviar(pasta);
                    n++;
                }
            return n == 0 ? null : n + " resultado(s) pendente(s) enviado(s) para o NORTETOR IA.";
        }

        static string LerTexto(string arq) { return File.Exists(arq) ? File.ReadAllText(arq, Encoding.UTF8) : ""; }

        public static int Requisicao(string metodo, string url, string token, string corpo, int ms, out string texto)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = metodo;
            req.Timeout = ms;
            req.ReadWriteTimeout = ms;
            req.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
            if (corpo != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(corpo);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                texto = r.ReadToEnd();
                return (int)resp.StatusCode;
            }
        }

        // Um campo de primeiro nível de uma resposta JSON, como texto; null se não houver.
        public static string Campo(string texto, string nome)
        {
            Match m = Regex.Match(texto ?? "", "\"" + Regex.Escape(nome) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^,}\\]\\s]+))");
            if (!m.Success) return null;
            if (!m.Groups[1].Success) return m.Groups[2].Value == "null" ? null : m.Groups[2].Value;
            return Regex.Replace(m.Groups[1].Value, @"\\(u([0-9a-fA-F]{4})|.)", x =>
            {
                if (x.Groups[2].Success) return ((char)Convert.ToInt32(x.Groups[2].Value, 16)).ToString();
                switch (x.Groups[1].Value) { case "n": return "\n"; case "r": return "\r"; case "t": return "\t"; default: return x.Groups[1].Value; }
            });
        }

        // Texto como string JSON, com aspas.
        internal static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
