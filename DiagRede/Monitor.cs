/*
 * Runs one unattended measurement session on a background thread. Iniciar starts Executar, which
 * records the starting network state and route, optionally scans the devices, then loops until the
 * deadline or Parar and takes one sample per interval through Medir. Each sample goes into
 * Amostras under the lock, becomes a line in the CSV file and is passed to NovaAmostra
 * subscribers. However the loop ends, the finally block gathers Windows events, writes the
 * diagnosis and report, tries the configured online and e-mail sends, then clears Rodando and
 * raises Terminou. Every event is raised on the worker thread, not the UI thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace DiagRede
{
    /// <summary>
    /// Roda em segundo plano: amostra a rede de tempos em tempos, com pings em paralelo, anota cada um no CSV e avisa a tela.
    /// No fim, junta os eventos do Windows e escreve o diagnóstico.
    /// </summary>
    public class Monitor
    {
        /// <summary>
        /// Free text passed unchanged to the report and the history summary at the end of the run.
        /// </summary>
        public string Local = "";
        /// <summary>
        /// Output folder for every file of the session; Executar creates it if it is missing, so it
        /// must be set before Iniciar.
        /// </summary>
        public string Pasta;
        /// <summary>
        /// Length of the sampling loop; the clock restarts after the device scan, so a long scan
        /// does not shorten monitoring.
        /// </summary>
        public int Minutos = 15;
        /// <summary>
        /// Target spacing between sample starts; a sample that takes longer than this is followed
        /// at once by the next one.
        /// </summary>
        public int IntervaloSeg = 2;

        /// <summary>
        /// Read once at start; when it is null the scan is skipped and the analysis receives null.
        /// </summary>
        public EstadoRede RedeInicial;
        public DateTime Inicio;
        public DateTime FimPrevisto;
        public bool Rodando;

        public event Action<Amostra> NovaAmostra;

        public event Action<string> Mensagem;

        public event Action<List<Dispositivo>> VarreduraPronta;

        public event Action<int> ProgressoVarredura;

        public event Action Terminou;

        public bool FazerVarredura = true;
        public List<Dispositivo> Dispositivos = new List<Dispositivo>();
        /// <summary>
        /// Non-unicast packets per second above which a sample counts as a storm, e.g. 620/s
        /// exceeds 500, while exactly 500 does not.
        /// </summary>
        public int LimiteTempestade = 500;
        public List<string> Rota = new List<string>();
        public List<string> EventosWindows = new List<string>();
        /// <summary>
        /// Appended by the worker thread under trava; other threads should read it through Copia.
        /// </summary>
        public readonly List<Amostra> Amostras = new List<Amostra>();
        /// <summary>
        /// Holds at most three capture summaries, including failed ones, because the loop stops
        /// capturing after three entries.
        /// </summary>
        public readonly List<string> Capturas = new List<string>();
        public string Diagnostico = "";

        private CancellationTokenSource cts;
        private readonly object trava = new object();

        public void Iniciar()
        {
            // A new token each time, so Parar only affects the session that was last started.
            cts = new CancellationTokenSource();
            Rodando = true;
            // LongRunning asks for a dedicated thread, since Executar blocks for the whole
            // session.
            Task.Factory.StartNew(() => Executar(cts.Token), TaskCreationOptions.LongRunning);
        }

        public void Parar()
        {
            // Only requests a stop: the wait in the loop wakes up early, and the reports and sends
            // in the finally block still run.
            if (cts != null) cts.Cancel();
        }

        public List<Amostra> Copia()
        {
            // Returns a snapshot taken under the lock, so callers can enumerate it while the
            // worker keeps adding samples.
            lock (trava) return new List<Amostra>(Amostras);
        }

        private void Avisar(string m)
        {
            // Reads the handler into a local so an unsubscribe between the null check and the call
            // cannot cause a null call.
            Action<string> a = Mensagem;
            if (a != null) a(m);
        }

        private void Executar(CancellationToken ct)
        {
            // Turned off again near the end of the finally block.
            Rede.ManterAcordado(true);
            StreamWriter w = null;
            try
            {
                Directory.CreateDirectory(Pasta);
                Inicio = DateTime.Now;
                FimPrevisto = Inicio.AddMinutes(Minutos);
                RedeInicial = Rede.Estado();

                Avisar("Verificando a rota de saída para a internet...");
                Rota = Rede.Rota(Pastas.Config("AlvoInternet2", "8.8.8.8"), 4);
                File.WriteAllText(Path.Combine(Pasta, "rede.txt"), Diagnosticos.TextoRede(RedeInicial, Rota, Rede.EhAdmin()), Encoding.UTF8);

                if (FazerVarredura && RedeInicial != null)
                {
                    Avisar("Varrendo a rede...");
                    try
                    {
                        // A cancellation during the scan is swallowed here, and the loop below
                        // then exits at once because the token is already cancelled.
                        Dispositivos = Varredura.Executar(RedeInicial, p => { var x = ProgressoVarredura; if (x != null) x(p); }, ct);
                        SalvarVarredura(Pasta, Dispositivos);
                        var h = VarreduraPronta; if (h != null) h(Dispositivos);
                    }
                    catch (OperationCanceledException) { }
                }

                // o horário de encerramento começa a contar depois da varredura
                FimPrevisto = DateTime.Now.AddMinutes(Minutos);
                // Replaces any earlier file and writes UTF-8 with a byte order mark; with
                // AutoFlush every sample reaches disk as soon as it is written, so an abrupt end
                // keeps all rows so far.
                w = new StreamWriter(Path.Combine(Pasta, "amostras.csv"), false, new UTF8Encoding(true));
                w.AutoFlush = true;
                w.WriteLine(Amostra.Cabecalho);

                Avisar("Monitorando até " + FimPrevisto.ToString("dd/MM HH:mm") + ".");

                // Previous interface counters and their time, carried between Medir calls by ref;
                // null means the first sample has no rate yet.
                long[] cont0 = null;
                var t0Cont = DateTime.MinValue;
                // Checked once per session; traffic capture is attempted only with administrator
                // rights.
                bool admin = Rede.EhAdmin();

                while (!ct.IsCancellationRequested && DateTime.Now < FimPrevisto)
                {
                    var t0 = DateTime.Now;
                    var a = Medir(ref cont0, ref t0Cont);

                    // tempestade de broadcast: captura um pedacinho do trafego, no maximo 3 vezes pra nao encher o disco
                    if (a.Tempestade && admin && Capturas.Count < 3)
                    {
                        Avisar("Tempestade de broadcast (" + a.NaoUnicastSeg + "/s): gravando 8 s de tráfego...");
                        // Blocks the loop for at least eight seconds plus the conversion time, so
                        // that gap between samples is longer than usual.
                        Capturas.Add(Capturar(Pasta, Capturas.Count + 1, a.Quando));
                    }

                    lock (trava) Amostras.Add(a);
                    w.WriteLine(a.Csv());
                    var h = NovaAmostra;
                    if (h != null) h(a);

                    // Subtracts the time the sample took, e.g. 2 s interval and 1200 ms spent
                    // gives an 800 ms wait; waiting on the token's handle returns early on Parar.
                    int espera = IntervaloSeg * 1000 - (int)(DateTime.Now - t0).TotalMilliseconds;
                    if (espera > 0) ct.WaitHandle.WaitOne(espera);
                }
            }
            catch (Exception ex) { Avisar("Erro: " + ex.Message); }
            finally
            {
                // Closes the CSV before the analysis so the file is complete for whatever reads it
                // next.
                if (w != null) w.Dispose();
                try
                {
                    // Any failure in this block is reported as a message, and the sends and
                    // Terminou below still run.
                    EventosWindows = Rede.Eventos(7);
                    File.WriteAllLines(Path.Combine(Pasta, "eventos.txt"), EventosWindows, Encoding.UTF8);
                    var analise = Diagnosticos.Analisar(Copia(), RedeInicial, Rota, EventosWindows, Capturas, Dispositivos.Count);
                    Diagnostico = analise.Texto;
                    File.WriteAllText(Path.Combine(Pasta, "diagnostico.txt"), Diagnostico, Encoding.UTF8);
                    // Reuses the text written at the start; an empty string when that file is
                    // missing.
                    string rede = File.Exists(Path.Combine(Pasta, "rede.txt")) ? File.ReadAllText(Path.Combine(Pasta, "rede.txt"), Encoding.UTF8) : "";
                    Relatorio.Salvar(Pasta, analise, Local, rede, Dispositivos);
                    Historico.SalvarResumo(Pasta, analise, Local);
                }
                catch (Exception ex) { Avisar("Erro: " + ex.Message); }

                // envio para o NORTETOR IA (se configurado)
                if (EnvioNortetor.Configurado)
                {
                    Avisar("Enviando o resultado para o NORTETOR IA...");
                    try
                    {
                        // a pasta desta medicao, se ainda nao foi enviada...
                        if (File.Exists(Path.Combine(Pasta, "resumo.ini")) && !File.Exists(Path.Combine(Pasta, "enviado.txt")))
                            EnvioNortetor.Enviar(Pasta);
                        // ...e qualquer uma que tenha ficado pendente de uma queda de internet.
                        string r = EnvioNortetor.EnviarPendentes();
                        // A null result from the pending sends is replaced by a default success
                        // message.
                        Avisar(r ?? "Resultado enviado para o NORTETOR IA.");
                    }
                    catch (Exception ex) { Avisar("Não foi possível enviar para o NORTETOR IA: " + ex.Message + " (tenta de novo no próximo teste)."); }
                }

                // envio automatico por e-mail, se configurado
                if (EnvioEmail.Configurado && EnvioEmail.Automatico
                    && File.Exists(Path.Combine(Pasta, "resumo.ini")))
                {
                    Avisar("Enviando o resultado por e-mail...");
                    try { Avisar(EnvioEmail.Enviar(Pasta)); }
                    catch (Exception ex)
                    {
                        Avisar("Não foi possível enviar o e-mail: " + ex.Message + " (dá para reenviar pela aba Resultados).");
                        // Leaves a timestamped note in the folder; a failure to write it is
                        // ignored.
                        try { File.WriteAllText(Path.Combine(Pasta, "email-erro.txt"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  " + ex.Message, Encoding.UTF8); } catch { }
                    }
                }

                Rede.ManterAcordado(false);
                // Cleared before Terminou, so handlers already see the session as finished.
                Rodando = false;
                var fim = Terminou;
                if (fim != null) fim();
            }
        }

        /// <summary>
        /// Builds one sample: reads the current state, runs all probes at once, waits for every
        /// one, then adds the ARP MAC, broadcast rates and Wi-Fi data and sets the state label.
        /// Without a network state every probe that needs it returns null.
        /// </summary>
        private Amostra Medir(ref long[] cont0, ref DateTime t0Cont)
        {
            var a = new Amostra { Quando = DateTime.Now };
            EstadoRede r = Rede.Estado();
            if (r != null)
            {
                a.IP = r.IP;
                a.Gateway = r.Gateway;
                a.Dhcp = r.Dhcp;
                // All DNS servers are listed in the sample, but only the first one is queried
                // below.
                a.Dns = string.Join(" ", r.Dns.ToArray());
            }

            // tudo em paralelo, pra gastar pouca rede e caber no segundo
            var gw = r == null ? null : r.Gateway;
            var dnsServ = (r != null && r.Dns.Count > 0) ? r.Dns[0] : null;
            var tem6 = r != null && r.Ipv6Global;
            if (r != null) a.Ipv6 = tem6;

            // A missing gateway gives a null result, which the classification treats as no reply.
            var tGw = Task.Run(() => gw == null ? (int?)null : Rede.Ping1(gw, 1000));
            var t11 = Task.Run(() => Rede.Ping1(Pastas.Config("AlvoInternet1", "1.1.1.1"), 1000));
            var t88 = Task.Run(() => Rede.Ping1(Pastas.Config("AlvoInternet2", "8.8.8.8"), 1000));
            var c11 = Task.Run(() => Rede.Tcp1(Pastas.Config("AlvoInternet1", "1.1.1.1"), 443, 3000));
            var c88 = Task.Run(() => Rede.Tcp1(Pastas.Config("AlvoInternet2", "8.8.8.8"), 443, 3000));
            // Written inside the DNS task and read only after WaitAll, which is what makes the
            // later read see the value.
            string resp = null;
            var tDns = Task.Run(() =>
            {
                // This marker makes DnsOk false because it is not "OK".
                if (dnsServ == null) { resp = "SEM DNS"; return (int?)null; }
                string s;
                int? t = Rede.Dns1(dnsServ, "google.com", 1500, out s);
                resp = s;
                return t;
            });
            // IPv6: as vezes o gateway abre IPv4 e trava o IPv6. Essa conexao mostra isso.
            var c6 = Task.Run(() => tem6 ? Rede.Tcp1(Pastas.Config("AlvoIPv6", "2606:4700:4700::1111"), 443, 3000) : (int?)null);

            Task.WaitAll(tGw, t11, t88, tDns, c11, c88, c6);
            a.PingGw = tGw.Result;
            a.Ping1111 = t11.Result;
            a.Ping8888 = t88.Result;
            a.Tcp1111 = c11.Result;
            a.Tcp8888 = c88.Result;
            a.Tcp6 = c6.Result;
            // Needs both a measured time and a reply text of exactly "OK".
            a.DnsOk = tDns.Result.HasValue && resp == "OK";
            a.DnsResposta = resp;

            // MAC do gateway e volume de broadcast
            if (r != null && gw != null)
            {
                string mac;
                if (Rede.TabelaArp(r.IfIndex).TryGetValue(gw, out mac)) a.GatewayMac = mac;
                var cont = Rede.Contadores(r.Nic);
                if (cont != null)
                {
                    var agora = DateTime.Now;
                    if (cont0 != null)
                    {
                        double seg = (agora - t0Cont).TotalSeconds;
                        if (seg > 0)
                        {
                            // Counter deltas over elapsed time, e.g. 3000 more non-unicast packets
                            // in 2.5 s gives 1200/s; Math.Max keeps a counter reset from producing
                            // a negative rate.
                            a.NaoUnicastSeg = (int)Math.Max(0, (cont[0] - cont0[0]) / seg);
                            a.PacotesSeg = (int)Math.Max(0, (cont[1] - cont0[1]) / seg);
                        }
                    }
                    // The baseline moves only when counters were read, so a missed reading
                    // stretches the next interval instead of losing it.
                    cont0 = cont; t0Cont = agora;
                }
                if (r.SemFio)
                {
                    var w = Rede.Wifi();
                    if (w != null) { a.Ssid = w.Ssid; a.Bssid = w.Bssid; a.Sinal = w.Sinal; a.Canal = w.Canal; }
                }
            }
            // A null rate, as on the first sample or with no gateway, never counts as a storm.
            a.Tempestade = a.NaoUnicastSeg.HasValue && a.NaoUnicastSeg.Value > LimiteTempestade;

            // classificacao
            bool tcpLento = (!a.Tcp1111.HasValue || a.Tcp1111.Value > 1000) && (!a.Tcp8888.HasValue || a.Tcp8888.Value > 1000);
            // The first matching case wins, e.g. a gateway that answers with both public pings
            // lost gives SEM_INTERNET even if DNS also failed.
            if (r == null || r.IP == null) a.Estado = "SEM_REDE";
            else if (!a.PingGw.HasValue) a.Estado = "SEM_GATEWAY";
            else if (!a.Ping1111.HasValue && !a.Ping8888.HasValue) a.Estado = "SEM_INTERNET";
            else if (!a.DnsOk) a.Estado = "SEM_DNS";
            else if (tcpLento) a.Estado = "TCP_LENTO";
            else a.Estado = "OK";

            return a;
        }

        /// <summary>
        /// Writes each device as fully quoted CSV with inner quotes doubled, e.g. TV "sala" becomes
        /// "TV ""sala"""; the time in the name keeps scans at different seconds in separate files.
        /// </summary>
        public static void SalvarVarredura(string pasta, List<Dispositivo> lista)
        {
            var s = new StringBuilder("IP,MAC,Fabricante,Nome,Observação\r\n");
            foreach (var d in lista)
                s.AppendLine(string.Join(",", new[] { d.IP, d.MAC, d.Fabricante, d.Nome, d.Obs }.Select(x => "\"" + (x ?? "").Replace("\"", "\"\"") + "\"").ToArray()));
            File.WriteAllText(Path.Combine(pasta, "dispositivos-" + DateTime.Now.ToString("HHmmss") + ".csv"), s.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Captura 8 segundos de toda a rede e guarda num arquivo, pra conferir depois com o Wireshark.</summary>
        private static string Capturar(string pasta, int n, DateTime quando)
        {
            // The number n keeps each of the up to three captures in its own files.
            string etl = Path.Combine(pasta, "tempestade-" + n + ".etl");
            string pcap = Path.ChangeExtension(etl, ".pcapng");
            try
            {
                // Keeps only the first 128 bytes of each packet, enough for the headers that
                // Pcap.Resumo reads.
                Rodar("pktmon", "start --capture --pkt-size 128 --file-name \"" + etl + "\"", 15000);
                Thread.Sleep(8000);
                Rodar("pktmon", "stop", 30000);
                // Converts the trace to the pcapng format that Pcap.Resumo parses.
                Rodar("pktmon", "etl2pcap \"" + etl + "\" --out \"" + pcap + "\"", 60000);
                // The error path still returns a line, so a failed attempt also counts toward the
                // limit of three.
                return quando.ToString("dd/MM HH:mm:ss") + "\r\n" + Pcap.Resumo(pcap);
            }
            catch (Exception ex) { return quando.ToString("dd/MM HH:mm:ss") + " - falha na captura: " + ex.Message; }
        }

        /// <summary>
        /// Runs a command with no window and reads all its output before waiting, so a full output
        /// pipe cannot hold the process up.
        /// </summary>
        private static void Rodar(string exe, string args, int ms)
        {
            var i = new System.Diagnostics.ProcessStartInfo(exe, args);
            i.UseShellExecute = false;
            i.CreateNoWindow = true;
            i.RedirectStandardOutput = true;
            using (var p = System.Diagnostics.Process.Start(i))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit(ms);
            }
        }
    }
}
