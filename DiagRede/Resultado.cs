/*
 * Reads a measurement folder back into memory, writes an HTML report with an SVG hourly chart,
 * manages a weekly Windows scheduled task that reruns the program, and lists past measurements.
 * ResultadoSalvo.Ler is the shared entry point: it rebuilds samples, network state, route, events
 * and devices from the files in one folder. Both the report path (SalvarDaPasta) and the history
 * path (Listar, when a folder has no summary) pass that result to Analisar. The history depends on
 * a resumo.ini key=value file that SalvarResumo writes and Listar parses. The scheduler calls
 * schtasks.exe and copies its settings into config values, so Descricao never has to parse
 * schtasks output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DiagRede
{
    // Tudo sobre salvar e recuperar o resultado de uma medição.

    // ---------------------------------------------------------------- resultado

    public class ResultadoSalvo
    {
        /// <summary>
        /// Folder the result was read from, set by Ler.
        /// </summary>
        public string Pasta;
        /// <summary>
        /// Stays null when rede.txt is missing, and Analisar then passes null on to
        /// Diagnosticos.Analisar.
        /// </summary>
        public EstadoRede Rede;
        /// <summary>
        /// These collections start empty, so a missing file gives an empty list instead of null.
        /// </summary>
        public List<Amostra> Amostras = new List<Amostra>();
        public string TextoRede = "";
        public List<string> Rota = new List<string>();
        public List<string> Eventos = new List<string>();
        public List<Dispositivo> Dispositivos = new List<Dispositivo>();

        /// <summary>
        /// Every source file is optional and is read on its own, so a missing file only leaves its
        /// fields at the defaults.
        /// </summary>
        public static ResultadoSalvo Ler(string pasta)
        {
            ResultadoSalvo res = new ResultadoSalvo();
            res.Pasta = pasta;
            string csv = Path.Combine(pasta, "amostras.csv");
            if (File.Exists(csv))
            {
                res.Amostras = Amostra.LerCsv(csv);
            }
            string rede = Path.Combine(pasta, "rede.txt");
            if (File.Exists(rede))
            {
                res.TextoRede = File.ReadAllText(rede, Encoding.UTF8);
                // dá para reconhecer a rede de volta a partir do texto salvo
                res.Rede = new EstadoRede();
                // Splitting on '\n' and then trimming also removes the '\r' from CRLF lines, so
                // the StartsWith checks and Substring offsets work on Windows line endings.
                foreach (string linha in res.TextoRede.Split('\n'))
                {
                    string l = linha.Trim();
                    if (l.StartsWith("Interface:"))
                    {
                        // 10 is the length of "Interface:". For a detail of "Ethernet (Wi-Fi), 300
                        // Mbps", SemFio becomes true, Interface becomes "Ethernet" and
                        // VelocidadeMbps becomes 300.
                        string det = l.Substring(10).Trim();
                        res.Rede.SemFio = det.Contains("(Wi-Fi)");
                        // p > 0 requires a name before " (". With no " (" the whole detail is used
                        // as the interface name.
                        int p = det.IndexOf(" (");
                        res.Rede.Interface = p > 0 ? det.Substring(0, p) : det;
                        Match m = Regex.Match(det, ", (\\d+) Mbps");
                        if (m.Success)
                        {
                            // The regex group matches only digits.
                            res.Rede.VelocidadeMbps = long.Parse(m.Groups[1].Value);
                        }
                    }
                    if (l.StartsWith("IP:"))
                    {
                        // The IP runs from "IP:" up to the "/", and the prefix runs from the "/"
                        // to the next space. If the prefix is not an integer, Prefixo keeps its
                        // default.
                        res.Rede.IP = Valor(l, "IP:", "/");
                        int pr;
                        if (int.TryParse(Valor(l, "/", " "), out pr)) res.Rede.Prefixo = pr;
                        res.Rede.Gateway = Valor(l, "Gateway:", " ");
                        // A gateway written as "-" means none and is stored as null.
                        if (res.Rede.Gateway == "-") res.Rede.Gateway = null;
                        // The line is already trimmed and has no '\n', so this returns everything
                        // after "DHCP:". A value that starts with "(" is taken as no DHCP server
                        // and stored as null.
                        string dhcp = Valor(l, "DHCP:", "\n");
                        res.Rede.Dhcp = dhcp == null || dhcp.StartsWith("(") ? null : dhcp;
                    }
                    if (l.StartsWith("DNS:"))
                    {
                        // The IPv6 flag depends on the literal text "IPv6: ativo" on the same line
                        // as the DNS servers.
                        res.Rede.Ipv6Global = l.Contains("IPv6: ativo");
                        // Four spaces separate the DNS list from what follows on the line. "-"
                        // means no servers, and Dns then keeps its default.
                        string dns = Valor(l, "DNS:", "    ");
                        if (dns != null && dns != "-")
                        {
                            // Empty entries are dropped, so "a, b," gives the list [a, b].
                            res.Rede.Dns = dns.Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
                        }
                    }
                    if (l.StartsWith("Rota:"))
                    {
                        // 5 is the length of "Rota:". Hops are separated by '>' and blank pieces
                        // are discarded.
                        res.Rota = l.Substring(5).Split('>').Select(x => x.Trim()).Where(x => x != "").ToList();
                    }
                }
            }
            string ev = Path.Combine(pasta, "eventos.txt");
            if (File.Exists(ev))
            {
                res.Eventos = File.ReadAllLines(ev, Encoding.UTF8).ToList();
            }
            // Only the most recently written dispositivos-*.csv is used. Any older device files in
            // the folder are ignored.
            FileInfo fd = new DirectoryInfo(pasta).GetFiles("dispositivos-*.csv")
                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            if (fd != null)
            {
                // Skip(1) skips the header row.
                foreach (string linha in File.ReadAllLines(fd.FullName, Encoding.UTF8).Skip(1))
                {
                    List<string> p = Amostra.Dividir(linha);
                    // Rows with fewer than five fields are dropped. Fields after the fifth are
                    // ignored.
                    if (p.Count >= 5)
                    {
                        res.Dispositivos.Add(new Dispositivo { IP = p[0], MAC = p[1], Fabricante = p[2], Nome = p[3], Obs = p[4] });
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Finds the first occurrence of the key, skips spaces after it, cuts at the first
        /// occurrence of fim and trims. It returns null when the key is absent and the whole
        /// remainder when fim is absent. Example: Valor("Gateway: x y", "Gateway:", " ") gives "x".
        /// </summary>
        private static string Valor(string linha, string chave, string fim)
        {
            int i = linha.IndexOf(chave);
            if (i < 0) return null;
            string v = linha.Substring(i + chave.Length).TrimStart();
            int j = v.IndexOf(fim);
            return (j >= 0 ? v.Substring(0, j) : v).Trim();
        }

        /// <summary>
        /// Always recomputes from the raw data. Only the device count is passed, and the fifth
        /// argument is null.
        /// </summary>
        public Analise Analisar()
        {
            return Diagnosticos.Analisar(Amostras, Rede, Rota, Eventos, null, Dispositivos.Count);
        }
    }

    // ----------------------------------------------------------------- relatório

    public static class Relatorio
    {
        /// <summary>
        /// pt-BR formatting gives a decimal comma and a thousands dot in the report text.
        /// </summary>
        private static readonly CultureInfo pt = new CultureInfo("pt-BR");

        /// <summary>
        /// Null becomes an empty string before encoding, so every value placed in the markup goes
        /// through this escape.
        /// </summary>
        private static string H(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        /// <summary>
        /// One decimal in pt-BR style, so 12.345 gives "12,3%".
        /// </summary>
        private static string P(double v)
        {
            return v.ToString("N1", pt) + "%";
        }

        // Relatório a partir de uma pasta já salva — o caminho de reler uma medição antiga.
        public static string SalvarDaPasta(string pasta, string local)
        {
            // The report is built from a fresh analysis of the stored raw files, not from the
            // figures in resumo.ini.
            ResultadoSalvo r = ResultadoSalvo.Ler(pasta);
            return Salvar(pasta, r.Analisar(), local, r.TextoRede, r.Dispositivos);
        }

        // Grava o relatório em HTML na própria pasta da medição e devolve o caminho.
        public static string Salvar(string pasta, Analise a, string local, string textoRede, List<Dispositivo> disp)
        {
            // Any existing relatorio.html in the folder is overwritten.
            string arq = Path.Combine(pasta, "relatorio.html");
            // UTF8Encoding(true) writes a byte order mark before the HTML.
            File.WriteAllText(arq, Html(a, local, textoRede, disp), new UTF8Encoding(true));
            return arq;
        }

        // ----------------------------------------------- conclusão em texto corrido

        // O resumo que o relatório abre com — texto corrido para quem não é técnico.
        public static string Conclusao(Analise a)
        {
            // The sentences are added in a fixed order: total drops, then slow new connections,
            // then a fallback saying all was normal, then any other grave findings.
            if (a.Vazia) return "Não há medições suficientes para concluir.";
            List<string> partes = new List<string>();
            if (a.Quedas > 0)
            {
                partes.Add("Houve " + a.Quedas + (a.Quedas == 1 ? " queda" : " quedas")
                    + " de internet no período, em que nenhum acesso para fora funcionou.");
            }
            // 30% or more gives the strong wording, 5% up to 30% gives the milder one, and below
            // 5% adds no sentence. For example, PctTcp 12 takes the second branch.
            if (a.PctTcp >= 30)
            {
                partes.Add("A internet ficou ruim em boa parte do tempo: " + P(a.PctTcp)
                    + " das tentativas de abrir uma conexão nova falharam ou demoraram mais de 1 segundo,"
                    + " mesmo com o sinal (ping) normal. Esse padrão indica limite de conexões na saída de"
                    + " internet" + (a.Cgnat ? " do provedor (IP compartilhado, CGNAT)." : "."));
            }
            else if (a.PctTcp >= 5)
            {
                partes.Add("A internet teve lentidão perceptível em alguns horários (" + P(a.PctTcp)
                    + " das conexões novas com atraso), sem chegar a cair.");
            }
            // The "worked normally" sentence appears only when neither drops nor slow connections
            // produced a sentence. Other grave findings can still follow it.
            if (partes.Count == 0)
            {
                partes.Add("A internet funcionou normalmente durante o período monitorado: " + P(a.PctOk) + " das medições sem nenhum problema.");
            }
            // Keeps only level-0 findings. It leaves out texts starting with QUEDAS or CONEXÕES,
            // because the sentences above already cover drops and slow connections.
            List<Achado> outros = a.Achados.Where(x => x.Nivel == 0 && !x.Texto.StartsWith("QUEDAS") && !x.Texto.StartsWith("CONEXÕES")).ToList();
            if (outros.Count > 0)
            {
                // Each finding contributes only its first line, without trailing periods and
                // lowercased in pt-BR. They are joined with "; ".
                partes.Add("Também foi encontrado: " + string.Join("; ", outros.Select(x => Primeira(x.Texto).TrimEnd('.').ToLower(pt))) + ".");
            }
            return string.Join(" ", partes.ToArray());
        }

        /// <summary>
        /// Returns the text up to the first newline, or all of it if there is none.
        /// </summary>
        private static string Primeira(string t)
        {
            int i = t.IndexOf('\n');
            return i < 0 ? t : t.Substring(0, i);
        }

        private static string Html(Analise a, string local, string textoRede, List<Dispositivo> disp)
        {
            // Severity is the lowest Nivel among findings, where 0 is most serious. With no
            // findings it is 3. Levels 0 and 1 get red and amber, and anything else gets the green
            // border.
            int gravidade = a.Achados.Count > 0 ? a.Achados.Min(x => x.Nivel) : 3;
            string cor = gravidade == 0 ? "#b23a2e" : gravidade == 1 ? "#c47814" : "#2f7d4f";
            TimeSpan dur = a.Fim - a.Inicio;
            StringBuilder h = new StringBuilder();
            h.Append("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            // The location goes through H because it is placed inside the title markup.
            h.Append("<title>NORTETOR Inspect - Diagnóstico de rede" + (string.IsNullOrEmpty(local) ? "" : " - " + H(local)) + "</title><style>");
            h.Append(":root{--fg:#1b2129;--muted:#5a6573;--line:#dde2e8;--bg:#f6f7f9;--card:#fff;--ok:#2f7d4f;--warn:#c47814;--bad:#b23a2e;--info:#1f5f8b}");
            h.Append("*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--fg);font:15px/1.55 'Segoe UI',system-ui,sans-serif}");
            h.Append(".wrap{max-width:960px;margin:0 auto;padding:28px 18px 48px;display:grid;gap:26px}");
            h.Append("h1{font-size:28px;margin:0;line-height:1.2}h2{font-size:18px;margin:0 0 10px}.meta{color:var(--muted)}");
            h.Append(".conc{background:var(--card);border:1px solid var(--line);border-left:6px solid " + cor + ";border-radius:6px;padding:16px 18px;font-size:16px}");
            h.Append(".cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:10px}");
            h.Append(".card{background:var(--card);border:1px solid var(--line);border-radius:6px;padding:12px 14px}.card b{display:block;font:600 24px Consolas,monospace}.card span{color:var(--muted);font-size:13px}");
            h.Append(".box{background:var(--card);border:1px solid var(--line);border-radius:6px;padding:14px 16px;overflow-x:auto}");
            h.Append(".ach{display:grid;grid-template-columns:86px 1fr;gap:10px;padding:8px 0;border-bottom:1px solid var(--line)}.ach:last-child{border-bottom:0}");
            h.Append(".tag{font:600 11px Consolas,monospace;letter-spacing:.05em;padding:3px 6px;border-radius:3px;color:#fff;text-align:center;height:max-content}");
            h.Append(".t0{background:var(--bad)}.t1{background:var(--warn)}.t2{background:var(--info)}.t3{background:var(--ok)}");
            h.Append("table{border-collapse:collapse;width:100%;font-size:13px}th,td{text-align:left;padding:5px 8px;border-bottom:1px solid var(--line)}th{color:var(--muted);font-weight:600}");
            h.Append("pre{margin:0;font:13px/1.5 Consolas,monospace;white-space:pre-wrap}.leg{display:flex;gap:16px;font-size:13px;color:var(--muted);margin-bottom:6px}.sw{display:inline-block;width:12px;height:10px;margin-right:6px}");
            h.Append("@media print{body{background:#fff}.box,.card,.conc{break-inside:avoid}}</style></head><body><div class=\"wrap\">");

            h.Append("<header><div class=\"meta\">NORTETOR INSPECT · DIAGNÓSTICO DE REDE</div><h1>" + (string.IsNullOrEmpty(local) ? "Relatório de monitoramento" : H(local)) + "</h1>");
            if (!a.Vazia)
            {
                // Shows whole hours plus leftover minutes. A span of 26 h 5 min has TotalHours of
                // about 26.08, which prints as "26 h 5 min". This line is skipped for an empty
                // analysis.
                h.Append("<div class=\"meta\">Monitoramento de " + a.Inicio.ToString("dd/MM/yyyy HH:mm") + " a " + a.Fim.ToString("dd/MM/yyyy HH:mm")
                    + " (" + (int)dur.TotalHours + " h " + dur.Minutes + " min), " + a.Total.ToString("N0", pt) + " medições. Gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ".</div>");
            }
            h.Append("</header>");

            // The conclusion is escaped as plain text.
            h.Append("<section class=\"conc\"><b>Conclusão.</b> " + H(Conclusao(a)) + "</section>");

            // números do período
            h.Append("<section class=\"cards\">");
            h.Append(Card(P(a.PctOk), "das medições sem nenhum problema"));
            h.Append(Card(P(a.PctTcp), "conexões novas falhando ou lentas (até 5% é normal)"));
            h.Append(Card(a.Quedas.ToString(), a.Quedas == 1 ? "queda total de internet" : "quedas totais de internet"));
            // Shows "-" when there is no device list, rather than 0.
            h.Append(Card(disp != null && disp.Count > 0 ? disp.Count.ToString() : "-", "aparelhos encontrados na rede"));
            // The IPv6 card appears only when the analysis produced a value.
            if (a.PctIpv6.HasValue) h.Append(Card(P(a.PctIpv6.Value), "do tempo com IPv6 (sem IPv6, tudo passa pelo IP compartilhado do provedor)"));
            if (a.FaltasEnergia > 0)
            {
                h.Append(Card(a.FaltasEnergia.ToString(), a.FaltasEnergia == 1 ? "falta de energia neste PC nos últimos 7 dias" : "faltas de energia neste PC nos últimos 7 dias"));
            }
            h.Append("</section>");

            // The chart section is left out when there are no hourly stats, so Grafico is only
            // called with at least one hour.
            if (a.Horas.Count > 0)
            {
                h.Append("<section class=\"box\"><h2>Por hora</h2><div class=\"leg\"><span><i class=\"sw\" style=\"background:#c47814\"></i>conexões lentas</span><span><i class=\"sw\" style=\"background:#b23a2e\"></i>sem internet</span></div>");
                h.Append(Grafico(a.Horas));
                h.Append("</section>");
            }

            // o que foi encontrado, com a coluna de gravidade
            h.Append("<section class=\"box\"><h2>O que foi encontrado</h2>");
            // Indexed by Nivel, so 0 is GRAVE and 3 is OK, matching the CSS classes t0 to t3.
            string[] rot = { "GRAVE", "ATENÇÃO", "INFO", "OK" };
            foreach (Achado ac in a.Achados)
            {
                // The text is escaped first and newlines are turned into <br> afterwards, so only
                // tags written by the code end up as markup.
                h.Append("<div class=\"ach\"><span class=\"tag t" + ac.Nivel + "\">" + rot[ac.Nivel] + "</span><div>" + H(ac.Texto).Replace("\n", "<br>") + "</div></div>");
            }
            h.Append("</section>");

            if (!string.IsNullOrEmpty(textoRede))
            {
                // Placed in a pre block so the saved network text keeps its line layout.
                h.Append("<section class=\"box\"><h2>Rede do agente</h2><pre>" + H(textoRede.Trim()) + "</pre></section>");
            }

            if (disp != null && disp.Count > 0)
            {
                h.Append("<section class=\"box\"><h2>Aparelhos na rede (" + disp.Count + ")</h2><table><tr><th>IP</th><th>MAC</th><th>Fabricante (estimado)</th><th>Nome</th><th>Observação</th></tr>");
                foreach (Dispositivo d in disp)
                {
                    h.Append("<tr><td>" + H(d.IP) + "</td><td>" + H(d.MAC) + "</td><td>" + H(d.Fabricante) + "</td><td>" + H(d.Nome) + "</td><td>" + H(d.Obs) + "</td></tr>");
                }
                h.Append("</table></section>");
            }

            h.Append("<section class=\"box meta\"><h2>Como foi medido</h2>A cada 2 segundos, um computador ligado na rede mediu: resposta do roteador, resposta da internet (1.1.1.1 e 8.8.8.8), consulta DNS e o tempo para abrir uma conexão nova (porta 443), que passa pelo roteador e pela saída do provedor. \"Conexões lentas\" são medições em que o ping estava normal, mas a conexão nova falhou ou levou mais de 1 segundo. \"Sem internet\" são medições em que nenhum acesso para fora funcionou.</section>");
            h.Append("</div></body></html>");
            return h.ToString();
        }

        /// <summary>
        /// Both the value and the label are escaped.
        /// </summary>
        private static string Card(string valor, string rotulo)
        {
            return "<div class=\"card\"><b>" + H(valor) + "</b><span>" + H(rotulo) + "</span></div>";
        }

        // Gráfico por hora em SVG — sem biblioteca externa, abre em qualquer navegador.
        private static string Grafico(List<HoraStat> horas)
        {
            // Example: 48 hours gives a width of 48*26+60 = 1308 and a step of (1308-44-10)/48 ≈
            // 26.1. Bar width is min(10, 26.1/2.6) = 10. The label interval is ceil(36/26.1) = 2,
            // so every second hour is labelled. With 10 hours the width stays at 640 and every
            // hour gets a label.
            int n = horas.Count;
            int largura = Math.Max(640, n * 26 + 60);
            const int alto = 220;
            const int margemEsq = 44;
            const int margemTopo = 12;
            // A plot height of 160 plus the top margin of 12 leaves 48 units of the 220 for the
            // x-axis labels.
            int alturaPlot = 160;
            double passo = (double)(largura - margemEsq - 10) / n;
            // Bar width is kept between 2 and 10 so bars stay visible on long charts and narrow on
            // short ones.
            double barra = Math.Max(2, Math.Min(10, passo / 2.6));
            // Rótulo a cada ~uma linha de texto pelo menos, para nunca encavalar.
            int cadaRotulo = Math.Max(1, (int)Math.Ceiling(36.0 / passo));
            StringBuilder s = new StringBuilder();
            // The viewBox scales to the page width. min-width is capped at 900, so wider charts
            // scroll inside the .box, which has overflow-x:auto.
            s.Append("<svg viewBox=\"0 0 " + largura + " " + alto + "\" width=\"100%\" style=\"min-width:" + Math.Min(largura, 900) + "px\" font-family=\"Segoe UI,sans-serif\" font-size=\"11\" role=\"img\" aria-label=\"Conexões lentas e sem internet por hora\">");
            // linhas de grade e escala do eixo Y
            for (int pct = 0; pct <= 100; pct += 25)
            {
                // Grid lines are drawn every 25%. 0% sits at y=172 and 100% at y=12.
                double y = margemTopo + alturaPlot - alturaPlot * pct / 100.0;
                s.Append("<line x1=\"" + margemEsq + "\" x2=\"" + (largura - 10) + "\" y1=\"" + F(y) + "\" y2=\"" + F(y) + "\" stroke=\"#e1e5ea\"/>");
                s.Append("<text x=\"" + (margemEsq - 6) + "\" y=\"" + F(y + 4) + "\" text-anchor=\"end\" fill=\"#5a6573\">" + pct + "%</text>");
            }
            for (int i = 0; i < n; i++)
            {
                HoraStat h = horas[i];
                // cx is the middle of the hour's slot. The slow-connection bar sits to its left
                // and the no-internet bar to its right, 2 units apart.
                double cx = margemEsq + i * passo + passo / 2;
                // Height is proportional to the percentage. Each rect starts at baseline minus
                // height, so the bar grows upward.
                double hLento = alturaPlot * h.PctTcp / 100.0;
                double hSem = alturaPlot * h.PctSemInternet / 100.0;
                s.Append("<rect x=\"" + F(cx - barra - 1) + "\" y=\"" + F(margemTopo + alturaPlot - hLento) + "\" width=\"" + F(barra) + "\" height=\"" + F(hLento)
                    + "\" fill=\"#c47814\"><title>" + h.Inicio.ToString("dd/MM HH") + "h: " + P(h.PctTcp) + " conexões lentas</title></rect>");
                s.Append("<rect x=\"" + F(cx + 1) + "\" y=\"" + F(margemTopo + alturaPlot - hSem) + "\" width=\"" + F(barra) + "\" height=\"" + F(hSem)
                    + "\" fill=\"#b23a2e\"><title>" + h.Inicio.ToString("dd/MM HH") + "h: " + P(h.PctSemInternet) + " sem internet</title></rect>");
                // Labels every cadaRotulo-th hour, so neighbouring labels never overlap.
                if (i % cadaRotulo == 0)
                {
                    // A data aparece só na primeira barra e à meia-noite.
                    string rotulo = (i == 0 || h.Inicio.Hour == 0 ? h.Inicio.ToString("dd/MM") + " " : "") + h.Inicio.ToString("HH") + "h";
                    // Labels sit 16 units below the plot baseline.
                    s.Append("<text x=\"" + F(cx) + "\" y=\"" + (margemTopo + alturaPlot + 16) + "\" text-anchor=\"middle\" fill=\"#5a6573\">" + rotulo + "</text>");
                }
            }
            s.Append("</svg>");
            return s.ToString();
        }

        /// <summary>
        /// InvariantCulture gives the '.' decimal separator that SVG attributes need, where pt-BR
        /// would give a comma. At most one decimal is kept, so 31.56 becomes "31.6" and 172.0
        /// becomes "172".
        /// </summary>
        private static string F(double v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    // ------------------------------------------------------- teste automático

    // Agenda este mesmo programa no Agendador de Tarefas do Windows. O programa
    // se desliga sozinho quando completa o tempo — basta o computador estar ligado
    // e o usuário logado na hora marcada. Não precisa de administrador.
    public static class Agendador
    {
        /// <summary>
        /// The backslash puts the task inside a folder in Task Scheduler.
        /// </summary>
        public const string NomeTarefa = @"NORTETOR Inspect\Teste automatico";

        /// <summary>
        /// Runs schtasks without a window, captures both output streams and returns the exit code.
        /// Console tools write in the OEM code page, hence the encoding. Stdout is read to the end
        /// before stderr, and then the method waits up to 15 s for the process to exit.
        /// </summary>
        private static int Rodar(string args, out string saida)
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            psi.StandardErrorEncoding = psi.StandardOutputEncoding;
            using (Process pr = Process.Start(psi))
            {
                saida = (pr.StandardOutput.ReadToEnd() + pr.StandardError.ReadToEnd()).Trim();
                pr.WaitForExit(15000);
                return pr.ExitCode;
            }
        }

        /// <summary>
        /// The day and time are checked before they go into the command line. Accepted times look
        /// like "8:00" or "08:00:00", and days may contain only letters or '*'.
        /// </summary>
        public static string Criar(string[] dias, string hora, int minutos)
        {
            if (!Regex.IsMatch(hora ?? "", @"^\d{1,2}:\d{2}(:\d{2})?$")
                || dias.Any(d => !Regex.IsMatch(d ?? "", "^[A-Za-z*]+$")))
            {
                throw new ArgumentException("Dia ou hora inválidos.");
            }
            string exe = Application.ExecutablePath;
            // The \" escapes keep the executable path quoted inside the /TR value, so a path with
            // spaces still works. The task starts the program with --monitorar --minutos N.
            string tr = "\\\"" + exe + "\\\" --monitorar --minutos " + minutos;
            // /F replaces any task with the same name, so calling Criar again just changes the
            // schedule.
            string args = "/Create /F /TN \"" + NomeTarefa + "\" /SC WEEKLY /D " + string.Join(",", dias) + " /ST " + hora + " /TR \"" + tr + "\"";
            string saida;
            int rc = Rodar(args, out saida);
            // A non-zero exit throws with the schtasks text as the message, and the config values
            // below are not written.
            if (rc != 0) throw new Exception(saida);
            // The config is saved only after schtasks succeeds. Descricao reads these keys back.
            Pastas.GravarConfig("AgendaDias", string.Join(",", dias));
            Pastas.GravarConfig("AgendaHora", hora);
            Pastas.GravarConfig("AgendaMinutos", minutos.ToString());
            return saida;
        }

        /// <summary>
        /// Every failure is ignored, including a task that does not exist. The Agenda* config keys
        /// are kept, but Descricao checks Existe first so they are not shown.
        /// </summary>
        public static void Remover()
        {
            try { string s; Rodar("/Delete /F /TN \"" + NomeTarefa + "\"", out s); }
            catch { }
        }

        // Pasta antiga "Renravik Inspect" no Agendador — se existir, remove.
        public static bool RemoverAntigo()
        {
            try
            {
                string s;
                // Returns true only when the delete exits with 0. Any other exit code or an
                // exception gives false.
                return Rodar(@"/Delete /F /TN ""Renravik Inspect\Teste automatico""", out s) == 0;
            }
            catch { return false; }
        }

        public static bool Existe()
        {
            // schtasks /Query exits with 0 only when it finds the task. An exception is treated as
            // no task.
            try { string s; return Rodar("/Query /TN \"" + NomeTarefa + "\"", out s) == 0; }
            catch { return false; }
        }

        // Como está agendado, em português corrente, para mostrar na janela.
        public static string Descricao()
        {
            if (!Existe()) return "Nenhum teste automático agendado.";
            // Maps schtasks day codes to Portuguese abbreviations by index. Unknown codes such as
            // "*" are shown unchanged.
            string[] nomes = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
            string[] pt = { "seg", "ter", "qua", "qui", "sex", "sáb", "dom" };
            string dias = string.Join(", ", Pastas.Config("AgendaDias", "").Split(',')
                .Select(d => { int i = Array.IndexOf(nomes, d); return i < 0 ? d : pt[i]; }).ToArray());
            int min = 0;
            // Invalid or missing minutes stay 0. For example, 150 shows as "2 h 30 min".
            int.TryParse(Pastas.Config("AgendaMinutos", "0"), out min);
            return "Agendado: " + dias + " às " + Pastas.Config("AgendaHora", "?")
                + ", por " + (min / 60) + " h " + (min % 60) + " min. Roda com o usuário logado e grava em " + Pastas.Raiz + ".";
        }
    }

    // -------------------------------------------------------------- histórico

    public class ItemHistorico
    {
        /// <summary>
        /// These fields mirror the keys in resumo.ini.
        /// </summary>
        public string Pasta;
        public string Local;
        public DateTime Inicio, Fim;
        public int Amostras;
        public int Quedas;
        public double PctOk, PctTcp, PctSemInternet;
    }

    public static class Historico
    {
        /// <summary>
        /// The invariant culture makes the numbers written and read back the same whatever the
        /// machine's regional settings.
        /// </summary>
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        // Guarda o resumo junto da medição, já com o local que valia na hora.
        public static void SalvarResumo(string pasta, Analise a, string local)
        {
            // Nothing is written for an empty analysis, so Listar finds no resumo.ini and skips
            // that folder.
            if (a == null || a.Vazia) return;
            string[] l = {
                "Local=" + (local ?? ""),
                "Inicio=" + a.Inicio.ToString("yyyy-MM-dd HH:mm:ss", inv),
                "Fim=" + a.Fim.ToString("yyyy-MM-dd HH:mm:ss", inv),
                "Amostras=" + a.Total,
                "Quedas=" + a.Quedas,
                "PctOk=" + a.PctOk.ToString(inv),
                "PctTcp=" + a.PctTcp.ToString(inv),
                "PctSemInternet=" + a.PctSemInternet.ToString(inv)
            };
            // Overwrites any earlier summary and includes a byte order mark.
            File.WriteAllLines(Path.Combine(pasta, "resumo.ini"), l, new UTF8Encoding(true));
        }

        public static List<ItemHistorico> Listar(string raiz)
        {
            List<ItemHistorico> lista = new List<ItemHistorico>();
            if (!Directory.Exists(raiz)) return lista;
            // Only direct subfolders of the root are scanned.
            foreach (string pasta in Directory.GetDirectories(raiz))
            {
                // Any read or parse failure inside one folder drops only that folder from the
                // list.
                try
                {
                    string arq = Path.Combine(pasta, "resumo.ini");
                    if (!File.Exists(arq))
                    {
                        // medição antiga (anterior ao histórico): recalcula uma vez e guarda
                        if (!File.Exists(Path.Combine(pasta, "amostras.csv"))) continue;
                        ResultadoSalvo r = ResultadoSalvo.Ler(pasta);
                        // The summary is written using the location currently in the config. After
                        // this, the folder is read from resumo.ini like any other.
                        SalvarResumo(pasta, r.Analisar(), Pastas.Config("Local", ""));
                        // An empty analysis writes no file, so the folder is skipped.
                        if (!File.Exists(arq)) continue;
                    }
                    Dictionary<string, string> v = new Dictionary<string, string>();
                    foreach (string linha in File.ReadAllLines(arq, Encoding.UTF8))
                    {
                        int i = linha.IndexOf('=');
                        // Lines without '=' or starting with '=' are ignored. For a repeated key
                        // the last value wins, and a value may itself contain '='.
                        if (i > 0) v[linha.Substring(0, i)] = linha.Substring(i + 1);
                    }
                    ItemHistorico it = new ItemHistorico();
                    it.Pasta = pasta;
                    it.Local = Ler(v, "Local");
                    // A missing key reads as "", which makes ParseExact or Parse throw, and the
                    // folder is then dropped.
                    it.Inicio = DateTime.ParseExact(Ler(v, "Inicio"), "yyyy-MM-dd HH:mm:ss", inv);
                    it.Fim = DateTime.ParseExact(Ler(v, "Fim"), "yyyy-MM-dd HH:mm:ss", inv);
                    it.Amostras = int.Parse(Ler(v, "Amostras"), inv);
                    it.Quedas = int.Parse(Ler(v, "Quedas"), inv);
                    it.PctOk = double.Parse(Ler(v, "PctOk"), inv);
                    it.PctTcp = double.Parse(Ler(v, "PctTcp"), inv);
                    it.PctSemInternet = double.Parse(Ler(v, "PctSemInternet"), inv);
                    lista.Add(it);
                }
                catch { }
            }
            // The newest measurements come first.
            return lista.OrderByDescending(x => x.Inicio).ToList();
        }

        /// <summary>
        /// Returns "" for a missing key instead of throwing.
        /// </summary>
        private static string Ler(Dictionary<string, string> v, string k)
        {
            string x;
            return v.TryGetValue(k, out x) ? x : "";
        }
    }
}
