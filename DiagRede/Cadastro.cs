/*
 * Registers this computer with NORTETOR IA and reads the installation key that the server stamps
 * on the agent it hands out. The stamp is plain data appended after the executable:
 *   [address, UTF-8][key, UTF-8][address length, int32][key length, int32][exe length, int64]["NORTETOR-CHAVE1"]
 * with the lengths little-endian; the exe length says where the executable itself ends, so
 * CopiarSemChave can copy the program without the stamp. Windows ignores bytes after the image.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DiagRede
{
    public static class Cadastro
    {
        const string Marca = "NORTETOR-CHAVE1";
        public static bool Silencioso;

        public static void Log(string texto)
        {
            Agente.Log(texto);
            Console.WriteLine(texto);
        }

        public static bool LerEmbutido(out string url, out string chave, out long tamanhoExe)
        {
            url = chave = null;
            tamanhoExe = 0;
            try
            {
                using (var fs = File.OpenRead(Application.ExecutablePath))
                using (var br = new BinaryReader(fs))
                {
                    int fim = 8 + 8 + Marca.Length;
                    if (fs.Length < fim) return false;
                    fs.Seek(-fim, SeekOrigin.End);
                    int nUrl = br.ReadInt32(), nChave = br.ReadInt32();
                    long exe = br.ReadInt64();
                    if (Encoding.ASCII.GetString(br.ReadBytes(Marca.Length)) != Marca) return false;
                    if (nUrl < 0 || nChave < 0 || exe < 0 || exe + nUrl + nChave + fim != fs.Length) return false;
                    fs.Seek(exe, SeekOrigin.Begin);
                    url = Encoding.UTF8.GetString(br.ReadBytes(nUrl));
                    chave = Encoding.UTF8.GetString(br.ReadBytes(nChave));
                    tamanhoExe = exe;
                    return url != "" && chave != "";
                }
            }
            catch { return false; }
        }

        // O agente instalado não leva a chave: copia só a parte do executável.
        public static void CopiarSemChave(string destino)
        {
            string u, c;
            long n;
            if (!LerEmbutido(out u, out c, out n)) { File.Copy(Application.ExecutablePath, destino, true); return; }
            using (var origem = File.OpenRead(Application.ExecutablePath))
            using (var saida = File.Create(destino))
            {
                byte[] buf = new byte[81920];
                while (n > 0)
                {
                    int lido = origem.Read(buf, 0, (int)Math.Min(buf.Length, n));
                    if (lido <= 0) break;
                    saida.Write(buf, 0, lido);
                    n -= lido;
                }
            }
        }

        public static string Cadastrar(string url, string chave, string nome, out string msg)
        {
            msg = "";
            try
            {
                string txt;
                int sc = EnvioNortetor.Requisicao("POST", (url ?? "").Trim().TrimEnd('/') + "/api/inspect/agente/cadastrar", null,
                    "{\"chave\":" + EnvioNortetor.Json(chave) + ",\"nome\":" + EnvioNortetor.Json(nome)
                    + ",\"computador\":" + EnvioNortetor.Json(Environment.MachineName) + ",\"versao\":\"" + Instalador.Versao + "\"}", 20000, out txt);
                string token = EnvioNortetor.Campo(txt, "token");
                if (sc == 200 && !string.IsNullOrEmpty(token)) return token;
                msg = EnvioNortetor.Campo(txt, "erro") ?? ("o servidor respondeu " + sc + ".");
            }
            catch (Exception ex) { msg = ex.Message; }
            return null;
        }
    }
}
