/*
 * Resolves where results and settings are kept, and reads or writes simple key=value settings
 * files. Raiz picks a Resultados folder beside the executable when a test write there succeeds,
 * and otherwise one under the user's local application data; config.ini sits in that folder's
 * parent. A second file under the common application data folder holds values for the whole
 * machine. Reads return the default on any error or missing key, and writes ignore errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiagRede
{
    public static class Pastas
    {
        // Resultados ao lado do executável; se não houver permissão (ex.: Arquivos de Programas),
        // usa AppData do usuário.
        static string raiz;
        public static string Raiz
        {
            get
            {
                // The path is cached after the first call, so the write test in PodeGravar runs
                // once per process.
                if (raiz != null) return raiz;
                string junto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resultados");
                raiz = PodeGravar(junto) ? junto : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortetorInspect", "Resultados");
                return raiz;
            }
        }
        public static string NovoResultado()
        {
            // Folder names sort in time order. Two calls within the same second return the same
            // path.
            return Path.Combine(Raiz, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }

        // Ajustes simples (chave=valor) em config.ini
        static string ArquivoConfig { get { return Path.Combine(Path.GetDirectoryName(Raiz), "config.ini"); } }
        public static string Config(string chave, string padrao)
        {
            try
            {
                if (File.Exists(ArquivoConfig))
                    foreach (string l in File.ReadAllLines(ArquivoConfig, Encoding.UTF8))
                    {
                        int e = l.IndexOf('=');
                        // The first line whose trimmed key equals chave wins, matched with case.
                        // Lines with no = or with = first are skipped.
                        if (e > 0 && l.Substring(0, e).Trim() == chave) return l.Substring(e + 1).Trim();
                    }
            }
            catch { }
            return padrao;
        }
        public static void GravarConfig(string chave, string valor)
        {
            try
            {
                List<string> linhas = new List<string>();
                if (File.Exists(ArquivoConfig)) linhas.AddRange(File.ReadAllLines(ArquivoConfig, Encoding.UTF8));
                // Earlier lines that start exactly with chave= are removed and the new line is
                // appended, so the key moves to the end of the file.
                linhas.RemoveAll(delegate(string l) { return l.StartsWith(chave + "="); });
                // A null value is stored as empty, and line breaks become spaces so the value
                // stays on one line.
                linhas.Add(chave + "=" + (valor ?? "").Replace("\r", " ").Replace("\n", " "));
                File.WriteAllLines(ArquivoConfig, linhas.ToArray(), new UTF8Encoding(true));
            }
            catch { }
        }

        // Ajustes compartilhados por todo o computador (config-servico.ini em
        // ProgramData), legíveis também pelo serviço do Agente.
        public static string RaizMaquina
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORTETOR Inspect"); }
        }
        static string ArquivoConfigMaquina { get { return Path.Combine(RaizMaquina, "config-servico.ini"); } }
        public static string ConfigMaquina(string chave, string padrao)
        {
            try
            {
                if (File.Exists(ArquivoConfigMaquina))
                    foreach (string l in File.ReadAllLines(ArquivoConfigMaquina, Encoding.UTF8))
                    {
                        int e = l.IndexOf('=');
                        // Same matching rules as Config: first exact, case-sensitive trimmed key.
                        if (e > 0 && l.Substring(0, e).Trim() == chave) return l.Substring(e + 1).Trim();
                    }
            }
            catch { }
            return padrao;
        }
        public static void GravarConfigMaquina(string chave, string valor)
        {
            try
            {
                // The folder under common application data is created before the write because it
                // may not exist yet.
                Directory.CreateDirectory(RaizMaquina);
                List<string> linhas = new List<string>();
                if (File.Exists(ArquivoConfigMaquina)) linhas.AddRange(File.ReadAllLines(ArquivoConfigMaquina, Encoding.UTF8));
                linhas.RemoveAll(delegate(string l) { return l.StartsWith(chave + "="); });
                linhas.Add(chave + "=" + (valor ?? "").Replace("\r", " ").Replace("\n", " "));
                File.WriteAllLines(ArquivoConfigMaquina, linhas.ToArray(), new UTF8Encoding(true));
            }
            catch { }
        }

        static bool PodeGravar(string pasta)
        {
            try
            {
                // The folder is created and a probe file is written and then deleted. Any
                // exception, such as missing write access, returns false; the folder may remain
                // even when the probe fails.
                Directory.CreateDirectory(pasta);
                string t = Path.Combine(pasta, ".teste-gravacao");
                File.WriteAllText(t, "");
                File.Delete(t);
                return true;
            }
            catch { return false; }
        }
    }
}
