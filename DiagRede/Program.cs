/*
 * Decides at startup between the Windows Forms window and a command-line mode, then sends each
 * command-line flag to its handler. Main reads --iniciar first: a positive minute count keeps the
 * window path and starts monitoring on open, while any other set of arguments goes to
 * LinhaDeComando, which tests flags in a fixed order and runs only the first match. Actions that
 * need administrator rights check Elevado; when it is false they relaunch the same executable
 * through the UAC runas verb with rebuilt arguments and return that child's exit code. Exit codes
 * are 0 for success and 1 for failure or a cancelled dialog, with 2 to 4 for specific registration
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace DiagRede
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Com argumentos (exceto --iniciar) roda em modo linha de comando;
            // sem eles segue o fluxo normal (GUI).
            int iniciar = 0;
            // When --iniciar has a missing or non-numeric value the count falls back to 15
            // minutes, so --iniciar 30 gives 30 and --iniciar abc gives 15. A parsed zero or
            // negative number leaves iniciar not positive, and the arguments are then handled as a
            // command line.
            if (Tem(args, "--iniciar") && !int.TryParse(Arg(args, "--iniciar"), out iniciar)) iniciar = 15;
            // Any argument list without a positive --iniciar value goes to the dispatcher,
            // including unknown flags, which end at the usage message.
            if (args.Length > 0 && iniciar <= 0) return LinhaDeComando(args);

            // Both calls come before any form is created, because Windows Forms requires
            // SetCompatibleTextRenderingDefault to run before the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Se o nome do .exe contém "agente", ele se reconhece sozinho como o Agente.
            if (args.Length == 0 && Path.GetFileNameWithoutExtension(Application.ExecutablePath).IndexOf("agente", StringComparison.OrdinalIgnoreCase) >= 0)
                return LinhaDeComando(new[] { "--instalar-agente" });

            FormPrincipal f = new FormPrincipal();
            // The minute count and the scan choice are handed to the form before Application.Run,
            // so --sem-varredura also applies in window mode.
            if (iniciar > 0) f.IniciarAoAbrir(iniciar, !Tem(args, "--sem-varredura"));
            Application.Run(f);
            return 0;
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match of nome, or null when the
        /// flag is absent or is the last argument. The loop stops one short of the end so that
        /// args[i + 1] always exists, and the returned value may itself be another flag.
        /// </summary>
        static string Arg(string[] args, string nome)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], nome, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        // Valor do argumento pelo índice depois da flag, mas só aceita se não for outra flag
        static string ArgPos(string[] args, string flag, int n)
        {
            // Only the first occurrence of the flag counts, and n counts positions after it: n = 0
            // is the next argument. For {--cadastrar, u, --nome, x}, n = 1 lands on --nome and the
            // method yields null.
            int i = Array.FindIndex(args, delegate(string a) { return string.Equals(a, flag, StringComparison.OrdinalIgnoreCase); });
            if (i < 0) return null;
            int p = i + 1 + n;
            if (p >= args.Length) return null;
            string v = args[p];
            return v.StartsWith("--") ? null : v;
        }

        /// <summary>
        /// True only when the current token is in the Administrators role; any exception counts as
        /// not elevated and leads callers to relaunch.
        /// </summary>
        static bool Elevado()
        {
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // Reabre o exe elevado (UAC) com os mesmos argumentos e aguarda terminar.
        static int RelancarElevado(string argumento)
        {
            try
            {
                // The runas verb needs UseShellExecute to request elevation. The caller blocks
                // until the elevated copy ends and forwards its exit code; a declined prompt
                // throws, which is shown to the user and returned as 1.
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, argumento);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process p = Process.Start(psi);
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível obter permissão de administrador:\n" + ex.Message, "NORTETOR Inspect");
                return 1;
            }
        }

        /// <summary>
        /// Exact case-insensitive match at any position, so a flag's value that happens to equal
        /// another flag name also counts as that flag.
        /// </summary>
        static bool Tem(string[] args, string nome)
        {
            foreach (string a in args)
                if (string.Equals(a, nome, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Modo linha de comando
        //   "Nortetor Inspect.exe" --monitorar [--minutos 15] [--pasta C:\Resultados] [--sem-varredura]
        //   "Nortetor Inspect.exe" --analisar dados.csv [--saida diagnostico.txt]
        //   "Nortetor Inspect.exe" --nortetor <endereço> <token>   -> configura somente a Nortetor IA (persistente)
        //   "Nortetor Inspect.exe" --enviar [pasta-do-teste]     -> envia um relatório pendente/na pasta
        //   "Nortetor Inspect.exe" --email <pasta-do-teste>      -> envia o relatório por e-mail
        static int LinhaDeComando(string[] args)
        {
            // Only the first matching flag in this sequence runs, so a command line that holds
            // several modes executes only the earliest one tested here.
            if (Tem(args, "--agente"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The tray agent runs its own message loop, and this process exits only when that
                // loop ends.
                Application.Run(new AgenteTray());
                return 0;
            }
            if (Tem(args, "--agente-desligar"))
            { Agente.Desligar(); return 0; }
            if (Tem(args, "--servico"))
            { ServicoAgente.Executar(); return 0; }
            if (Tem(args, "--atualizar-agente"))
            {
                Cadastro.Silencioso = true;
                if (!Elevado()) return RelancarElevado("--atualizar-agente");
                Thread.Sleep(1500); // dá tempo do app terminar
                // Empty address and token are passed for the reinstall. The log records the
                // outcome, with ServicoAgente.UltimoErro on failure, and the result maps to exit
                // code 0 or 1.
                bool upd = Instalador.InstalarAgente("", "");
                Agente.Log("Autoatualização: " + (upd ? "reinstalado na versão " + Instalador.Versao : "falhou - " + ServicoAgente.UltimoErro));
                return upd ? 0 : 1;
            }
            if (Tem(args, "--cadastrar"))
            {
                // --cadastrar <url> <token> | --cadastrar --nome "x"
                Cadastro.Silencioso = true;
                // Address and token are the two positions after --cadastrar. A missing value, or a
                // flag in its place, gives null, so --cadastrar --nome x falls back to the values
                // embedded in the package.
                string url = ArgPos(args, "--cadastrar", 0), token = ArgPos(args, "--cadastrar", 1);
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token))
                {
                    // Sem endereço na linha: usa o carimbado no pacote (chave de cada cliente)
                    string eu; string et; long ev;
                    // Exit code 2 means that neither the command line nor the package supplied an
                    // address and key.
                    if (!Cadastro.LerEmbutido(out eu, out et, out ev))
                    { Cadastro.Log("Sem chave de instalação: baixe o agente pela chave no NORTETOR IA ou use --cadastrar <url> <chave>."); return 2; }
                    url = eu; token = et; // sem --nome: usa o computador; a chave vale para todos
                }
                string nome = Arg(args, "--nome");
                if (string.IsNullOrEmpty(nome)) nome = Environment.MachineName;
                if (!Elevado())
                {
                    // The relaunch rebuilds the whole command line. Every argument is wrapped in
                    // quotes and inner quote characters are dropped so that each value stays a
                    // single argument; for example a"b arrives as "ab".
                    StringBuilder lb = new StringBuilder();
                    foreach (string s in args) lb.Append('"').Append(s.Replace("\"", "")).Append("\" ");
                    return RelancarElevado(lb.ToString().Trim());
                }
                string msg;
                // A null token is treated as a refusal and gives exit code 3. Otherwise the token
                // returned here, not the key from the command line, is installed, and an install
                // failure gives 4.
                string tok = Cadastro.Cadastrar(url, token, nome, out msg);
                if (tok == null) { Cadastro.Log("\"" + nome + "\": cadastro recusado - " + msg); return 3; }
                bool inst = Instalador.InstalarAgente(url, tok); // liga o agente na hora
                Cadastro.Log("\"" + nome + "\": " + (inst ? "instalado e ligado (" + url + ")" : "falha ao instalar - " + ServicoAgente.UltimoErro));
                return inst ? 0 : 4;
            }
            if (Tem(args, "--instalar-agente"))
            {
                string url = ArgPos(args, "--instalar-agente", 0);
                string tk = ArgPos(args, "--instalar-agente", 1);
                // Both positional values must be non-empty to skip the dialogs below.
                bool com = !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(tk);
                // Os dados carimbados no pacote permitem a instalação sem digitar token.
                string eu; string et; long ev;
                // With embedded package data the address comes from the package and the name
                // dialog supplies the token. Cancelling the dialog exits with 1 before any
                // elevation.
                if (!com && Cadastro.LerEmbutido(out eu, out et, out ev))
                {
                    using (FormNomeAgente f = new FormNomeAgente(eu, et))
                    { if (f.ShowDialog() != DialogResult.OK) return 1; url = eu; tk = f.Token; com = true; }
                }
                if (!com)
                {
                    // The setup dialog is prefilled from the machine-wide setting first, and from
                    // the per-user config.ini only when that is empty.
                    string suggUrl = Pastas.ConfigMaquina("NortetorUrl", "");
                    if (suggUrl == "") suggUrl = Pastas.Config("NortetorUrl", "");
                    using (FormAgenteSetup f = new FormAgenteSetup(suggUrl, false))
                    { if (f.ShowDialog() != DialogResult.OK) return 1; url = f.Endereco; tk = f.Token; }
                }
                // The dialogs run before elevation, so the elevated copy receives the address and
                // token as its two positional values. Quotes are stripped from each value to keep
                // it one argument.
                if (!Elevado()) return RelancarElevado("--instalar-agente \"" + (url ?? "").Replace("\"", "") + "\" \"" + (tk ?? "").Replace("\"", "") + "\"");
                bool okI = Instalador.InstalarAgente(url ?? "", tk ?? "");
                // Any recorded error text is appended to both the success and the failure message.
                string detalhe = string.IsNullOrEmpty(ServicoAgente.UltimoErro) ? "" : "\n\n" + ServicoAgente.UltimoErro;
                string textoOk = "NORTETOR Inspect Agente instalado e ligado neste computador.\n\n" +
                    "É permanente: roda como serviço, liga sozinho com o Windows e não pede o token de novo. " +
                    "Para reabrir o ícone/tela depois de \"Ocultar\": Menu Iniciar → \"NORTETOR Inspect Agente\".";
                MessageBox.Show(okI ? textoOk + detalhe : "Não foi possível instalar o Agente." + detalhe, "NORTETOR Inspect Agente");
                return okI ? 0 : 1;
            }
            if (Tem(args, "--configurar-agente"))
            {
                // Grava o endereço e o token do servidor para o Agente
                EnvioNortetor.ModoServico = true; // na máquina fica escrito onde o serviço enxerga
                string url = ArgPos(args, "--configurar-agente", 0);
                string tk = ArgPos(args, "--configurar-agente", 1);
                // Only null triggers the dialog here. An empty quoted value passed through the
                // elevated relaunch is not null and is written as it stands.
                if (url == null || tk == null)
                {
                    using (FormAgenteSetup f = new FormAgenteSetup(EnvioNortetor.Url, true))
                    { if (f.ShowDialog() != DialogResult.OK) return 1; url = f.Endereco; tk = f.Token; }
                }
                if (!Elevado()) return RelancarElevado("--configurar-agente \"" + (url ?? "").Replace("\"", "") + "\" \"" + (tk ?? "").Replace("\"", "") + "\"");
                EnvioNortetor.ConfigurarMaquina(url, tk);
                MessageBox.Show("Servidor e token atualizados. O Agente já passa a usar os novos dados.", "NORTETOR Inspect Agente");
                return 0;
            }
            if (Tem(args, "--parar-agente"))
            {
                if (!Elevado()) return RelancarElevado("--parar-agente");
                ServicoAgente.Parar(); return 0;
            }
            if (Tem(args, "--iniciar-agente"))
            {
                if (!Elevado()) return RelancarElevado("--iniciar-agente");
                // Liga o serviço e um Agente na bandeja
                ServicoAgente.Iniciar();
                // A failure to start the tray process is ignored, because the service start has
                // already been requested.
                try { Process.Start(Instalador.ExeAgente, "--agente"); } catch { }
                return 0;
            }
            if (Tem(args, "--remover-agente"))
            {
                if (!Elevado()) return RelancarElevado("--remover-agente");
                bool okr = Instalador.RemoverAgente();
                // The message and the exit code both follow what RemoverAgente returned.
                MessageBox.Show(okr ? "NORTETOR Inspect Agente removido deste computador." : "Não foi possível remover o Agente.", "NORTETOR Inspect Agente");
                return okr ? 0 : 1;
            }
            if (Tem(args, "--desinstalar"))
            {
                Instalador.Desinstalar(); return 0;
            }
            // --local overrides the Local value from config.ini. The test folder is taken directly
            // from Arg and can be null when the flag is last.
            if (Tem(args, "--relatorio"))
            {
                // --relatorio <pasta_do_teste> [--local salão-telhado]
                Relatorio.SalvarDaPasta(Arg(args, "--relatorio"), Arg(args, "--local") ?? Pastas.Config("Local", ""));
                return 0;
            }
            if (Tem(args, "--instalar"))
            {
                if (!Instalador.Instalar(null)) return 1;
                return 0;
            }
            if (Tem(args, "--analisar"))
            {
                string arq = Arg(args, "--analisar");
                // Null and 0 are passed for every other input, so the diagnosis uses only the CSV
                // samples. Without --saida the report goes to diagnostico.txt beside the CSV,
                // replacing any existing file.
                List<Amostra> amostras = Amostra.LerCsv(arq);
                string t = Diagnosticos.Gerar(amostras, null, null, null, null, 0);
                string saida = Arg(args, "--saida") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(arq)), "diagnostico.txt");
                File.WriteAllText(saida, t, Encoding.UTF8);
                return 0;
            }
            if (Tem(args, "--monitorar"))
            {
                Monitor m = new Monitor();
                int mm;
                // A missing or non-numeric --minutos gives 15; without --pasta a new timestamped
                // folder under Raiz is used.
                m.Minutos = int.TryParse(Arg(args, "--minutos"), out mm) ? mm : 15;
                m.Pasta = Arg(args, "--pasta") ?? Pastas.NovoResultado();
                m.FazerVarredura = !Tem(args, "--sem-varredura");
                m.Local = Arg(args, "--local") ?? Pastas.Config("Local", "");
                // The handler is attached before Iniciar so that an early finish still sets the
                // event, and the main thread blocks on it until the monitor raises Terminou.
                ManualResetEvent fim = new ManualResetEvent(false);
                m.Terminou += delegate { fim.Set(); };
                m.Iniciar();
                fim.WaitOne();
                return 0;
            }
            // Modos com uma única mensagem de saída
            try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }); } catch { }
            // The modes below print through the UTF-8 console writer set up just before, which has
            // no byte order mark; a failure to set it is ignored. For --nortetor the connection
            // test runs before Configurar, so a failed test throws and nothing is saved.
            if (Tem(args, "--nortetor"))
            {
                int k = Array.FindIndex(args, delegate(string a) { return string.Equals(a, "--nortetor", StringComparison.OrdinalIgnoreCase); });
                // k + 2 >= args.Length catches a missing address or token after the flag.
                if (k + 2 >= args.Length) { Console.WriteLine("Uso: --nortetor <endereço> <token>"); return 1; }
                try
                {
                    string confirma = EnvioNortetor.Testar(args[k + 1], args[k + 2]);
                    EnvioNortetor.Configurar(args[k + 1], args[k + 2]);
                    Console.WriteLine(confirma + " Configuração salva.");
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("Não configurado: " + ex.Message); return 1; }
            }
            if (Tem(args, "--enviar"))
            {
                if (!EnvioNortetor.Configurado) { Console.WriteLine("NORTETOR IA não configurado (use --nortetor <endereço> <token>)."); return 1; }
                try
                {
                    string pasta = Arg(args, "--enviar");
                    // A value that starts with -- counts as absent, so --enviar alone sends
                    // pending reports, and a null result prints as nothing pending.
                    if (pasta != null && !pasta.StartsWith("--"))
                    { EnvioNortetor.Enviar(pasta); Console.WriteLine("Enviado: " + pasta); }
                    else Console.WriteLine(EnvioNortetor.EnviarPendentes() ?? "Nada pendente.");
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("Falhou: " + ex.Message); return 1; }
            }
            if (Tem(args, "--email"))
            {
                // The result text or the exception message goes to the console, with exit code 0
                // or 1 to match.
                try { Console.WriteLine(EnvioEmail.Enviar(Arg(args, "--email"))); return 0; }
                catch (Exception ex) { Console.WriteLine("Falhou: " + ex.Message); return 1; }
            }
            // Reached only when no known flag matched; it exits with 1.
            MessageBox.Show("Uso:\n" +
                "  \"Nortetor Inspect.exe\"\n" +
                "  \"Nortetor Inspect.exe\" --monitorar --minutos 60 [--pasta C:\\...] [--sem-varredura]\n" +
                "  \"Nortetor Inspect.exe\" --analisar amostras.csv [--saida diagnostico.txt]\n" +
                "  \"Nortetor Inspect.exe\" --nortetor <endereço> <token>\n" +
                "  \"Nortetor Inspect.exe\" --enviar [pasta-do-teste]\n" +
                "  \"Nortetor Inspect.exe\" --email <pasta-do-teste>", "NORTETOR Inspect");
            return 1;
        }
    }
}
