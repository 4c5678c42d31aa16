/*
 * Checks the server at most once every six hours for a newer agent build. If one is offered, it
 * downloads the file, compares its SHA-256 with the value the server sent, and starts the
 * downloaded executable with an update switch. Passo records the time before checking the process
 * identity, so a process not running as SYSTEM also waits six hours before trying again. MaisNova
 * compares dotted version strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;

namespace DiagRede
{
    /// <summary>
    /// O agente se atualiza sozinho. Pergunta ao servidor a versão atual; achando versão nova, baixa o
    /// executável de /downloads/, confere o sha256 e dispara a reinstalação com "--atualizar-agente".
    /// Só age rodando como SYSTEM e não mais de 1 vez a cada 6 horas.
    /// </summary>
    internal static class AutoAtualizar
    {
        /// <summary>
        /// MinValue makes the first call always pass the six-hour test.
        /// </summary>
        static DateTime ultima = DateTime.MinValue;

        public static void Passo()
        {
            // Example: with the last check at 10:00, a call at 15:59 returns and a call at 16:00
            // proceeds. Because the time is stored before any work, a failed check also waits the
            // full interval.
            if ((DateTime.Now - ultima).TotalHours < 6) return;
            ultima = DateTime.Now;
            try { if (!WindowsIdentity.GetCurrent().IsSystem) return; } catch { return; }
            try { Verificar(); }
            catch (Exception e) { Agente.Log("Autoatualização: " + e.Message); }
        }

        static void Verificar()
        {
            string txt;
            int sc = EnvioNortetor.Requisicao("GET",
                EnvioNortetor.Url + "/api/inspect/agente/versao?computador=" + Uri.EscapeDataString(Environment.MachineName) + "&versao=" + Instalador.Versao,
                EnvioNortetor.Token, null, 15000, out txt);
            // Any status other than 200, or no response body, means no update this round.
            if (sc != 200 || txt == null) return;
            string ver = EnvioNortetor.Campo(txt, "versao");
            string sha = EnvioNortetor.Campo(txt, "sha256");
            string arq = EnvioNortetor.Campo(txt, "arquivo");
            if (string.IsNullOrEmpty(ver) || string.IsNullOrEmpty(sha)) return;
            // Example: a server version of 1.8.12 against a local 1.8.9 compares 1=1, then 8=8,
            // then 12>9, so the update proceeds; an equal or older version returns here.
            if (!MaisNova(ver, Instalador.Versao)) return;                  // já está na última
            if (string.IsNullOrEmpty(arq)) arq = "NORTETOR Inspect Agente.exe";

            Agente.Log("Autoatualização: versão " + ver + " disponível (tenho " + Instalador.Versao + "). Baixando...");
            string dir = Path.Combine(Pastas.RaizMaquina, "atualizacao");
            Directory.CreateDirectory(dir);
            // The local copy always gets this fixed name, whatever the server file is called, and
            // each download overwrites the previous one.
            string novoExe = Path.Combine(dir, "Nortetor Inspect Agente.exe");
            using (var web = new WebClient())
                web.DownloadFile(EnvioNortetor.Url + "/downloads/" + Uri.EscapeDataString(arq), novoExe);

            string got = Sha256(novoExe);
            // Compared without regard to case because Sha256 produces lowercase hex.
            if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
            {
                Agente.Log("Autoatualização CANCELADA: o arquivo baixado não confere (sha256). Não vou instalar.");
                try { File.Delete(novoExe); } catch { }
                return;
            }

            Agente.Log("Autoatualização: conferido. Reinstalando a versão " + ver + "...");
            // The new executable performs the reinstall in its own process; this method does not
            // wait for it.
            Process.Start(novoExe, "--atualizar-agente");
        }

        static string Sha256(string caminho)
        {
            using (SHA256 s = SHA256.Create())
            using (FileStream fs = File.OpenRead(caminho))
            {
                byte[] h = s.ComputeHash(fs);
                var sb = new System.Text.StringBuilder();
                // "x2" gives two lowercase hex digits per byte, so the 32-byte hash becomes 64
                // characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>A > B por ponto decimal (1.8.12 > 1.8.9). Qualquer sobra/inválido conta como 0.</summary>
        public static bool MaisNova(string a, string b)
        {
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            // The shorter version is padded with zeros, so 1.8 equals 1.8.0, and non-numeric parts
            // count as 0, so 1.x equals 1.0. Equal versions fall through and return false.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? Inteiro(pa[i]) : 0;
                int y = i < pb.Length ? Inteiro(pb[i]) : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        static int Inteiro(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
    }
}
