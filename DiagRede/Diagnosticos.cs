/*
 * Turns a time-ordered list of connectivity samples, plus the current network state, the route
 * hops, Windows event lines and traffic captures, into a Portuguese text report and a list of
 * findings ranked by severity. Analisar runs a fixed series of rules (outages, failing new TCP
 * connections, IPv6, DNS, DHCP/gateway/IP changes, broadcast storms, gateway ping loss, Wi-Fi,
 * route, Windows events). Each rule appends an Achado whose level, 0 to 3, selects its label in
 * the report. The findings are then printed grouped by level, followed by an hourly table built by
 * PorHora and a fixed reading guide. The same run also fills summary percentages on the returned
 * Analise, and Gerar returns only its text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DiagRede
{
    /// <summary>
    /// Transforma a coleta em textos legíveis e em achados com hipótese de causa.
    /// </summary>
    public static class Diagnosticos
    {
        /// <summary>
        /// Shared pt-BR culture, so every number in the report uses a comma as the decimal
        /// separator and a dot for thousands.
        /// </summary>
        private static readonly CultureInfo pt = new CultureInfo("pt-BR");

        /// <summary>
        /// Formats a percentage with one decimal in pt-BR, for example 12.345 becomes "12,3%".
        /// </summary>
        private static string Pct(double v) { return v.ToString("N1", pt) + "%"; }

        /// <summary>Sem nenhum caminho funcionando: nem IP, nem internet.</summary>
        public static bool SemInternetReal(Amostra a)
        {
            // A sample counts as having no internet either when the collector marked it SEM_REDE
            // or when none of the four ping/TCP probes produced a value; this predicate drives
            // outage detection, the hourly "Sem internet" column and the overall percentage.
            return a.Estado == "SEM_REDE"
                || (!a.Ping1111.HasValue && !a.Ping8888.HasValue && !a.Tcp1111.HasValue && !a.Tcp8888.HasValue);
        }

        /// <summary>
        /// Buckets samples into calendar hours and counts totals, OK, TCP_LENTO and no-internet
        /// samples per hour; the result is recomputed on every call, and Analisar calls it several
        /// times.
        /// </summary>
        public static List<HoraStat> PorHora(List<Amostra> am)
        {
            var lista = new List<HoraStat>();
            // The key truncates the timestamp to the hour, so 14:07 and 14:59 on the same day fall
            // in the 14:00 bucket; buckets are emitted in chronological order, and each holds at
            // least one sample.
            foreach (var g in am.GroupBy(a => new DateTime(a.Quando.Year, a.Quando.Month, a.Quando.Day, a.Quando.Hour, 0, 0)).OrderBy(g => g.Key))
            {
                var h = new HoraStat { Inicio = g.Key };
                foreach (var a in g)
                {
                    h.Total++;
                    if (a.Estado == "OK") h.Ok++;
                    if (a.Estado == "TCP_LENTO") h.TcpLento++;
                    // These counters are independent: a sample can be neither OK nor TCP_LENTO and
                    // still count as no internet, so the three columns need not add up to Total.
                    if (SemInternetReal(a)) h.SemInternet++;
                }
                lista.Add(h);
            }
            return lista;
        }

        /// <summary>Resumo da rede atual: interface, endereços, rota e permissão.</summary>
        public static string TextoRede(EstadoRede e, List<string> rota, bool admin)
        {
            var sb = new StringBuilder();
            // A null state means no usable network was found, and the summary is reduced to that
            // single sentence.
            if (e == null)
            {
                sb.AppendLine("Nenhuma rede com acesso a internet encontrada neste computador.");
                return sb.ToString();
            }
            // Link speed is only shown when positive, so an unknown speed of 0 is omitted rather
            // than printed as "0 Mbps".
            sb.AppendLine("Interface:  " + e.Interface + (e.SemFio ? " (Wi-Fi)" : " (cabo)") + (e.VelocidadeMbps > 0 ? ", " + e.VelocidadeMbps + " Mbps" : ""));
            sb.AppendLine("IP:         " + e.IP + "/" + e.Prefixo + "    Gateway: " + (e.Gateway ?? "-") + "    DHCP: " + (e.Dhcp ?? "(IP fixo ou desconhecido)"));
            sb.AppendLine("DNS:        " + (e.Dns.Count > 0 ? string.Join(", ", e.Dns.ToArray()) : "-") + "    IPv6: " + (e.Ipv6Global ? "ativo" : "sem IPv6 de internet"));
            // The route line and its observation are only added when at least one hop is known.
            if (rota != null && rota.Count > 0)
            {
                sb.AppendLine("Rota:       " + string.Join("  >  ", rota.ToArray()));
                string obs = ObsRota(e, rota);
                if (obs != null) sb.AppendLine("            " + obs);
            }
            sb.AppendLine("Permissão:  " + (admin ? "administrador (captura de tráfego ativa)" : "usuário comum (sem captura de tráfego na tempestade)"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns one remark about the route, or null; the CGNAT check comes first, so a route
        /// that is both CGNAT and double NAT only reports CGNAT.
        /// </summary>
        static string ObsRota(EstadoRede e, List<string> rota)
        {
            // Any hop matching Rede.EhCgnat triggers the remark, wherever it appears in the route.
            if (rota.Any(Rede.EhCgnat))
                return "A saída usa CGNAT (IP 100.64.x do provedor): a internet é compartilhada e tem limite de conexões.";
            // Double NAT is inferred when the second hop is a private address that is not this
            // PC's own gateway; a route with fewer than two hops skips this check.
            if (rota.Count >= 2 && Rede.EhPrivado(rota[1]) && rota[1] != e.Gateway)
                return "Existe outro roteador depois do seu (" + rota[1] + "): NAT duplo.";
            return null;
        }

        /// <summary>
        /// Convenience wrapper that runs the full analysis and keeps only the report text.
        /// </summary>
        public static string Gerar(List<Amostra> am, EstadoRede rede, List<string> rota, List<string> eventos,
            List<string> capturas, int nDispositivos)
        {
            return Analisar(am, rede, rota, eventos, capturas, nDispositivos).Texto;
        }

        /// <summary>
        /// Rules run in a fixed order and append findings; levels 0 to 3 map to GRAVE, ATENÇÃO,
        /// INFO and OK, and the report is later sorted by that level.
        /// </summary>
        public static Analise Analisar(List<Amostra> am, EstadoRede rede, List<string> rota, List<string> eventos,
            List<string> capturas, int nDispositivos)
        {
            var sb = new StringBuilder();
            var ret = new Analise();
            // With no samples, only Texto is set; every other field of the returned Analise keeps
            // its default.
            if (am == null || am.Count == 0)
            {
                ret.Texto = "Ainda não há amostras para analisar.";
                return ret;
            }

            // Period bounds are taken from the first and last list entries, so the whole analysis
            // relies on the samples already being in chronological order.
            DateTime inicio = am[0].Quando;
            DateTime fim = am[am.Count - 1].Quando;
            TimeSpan dur = fim - inicio;
            // Average interval between samples, never below 1 s; for example 1801 samples spanning
            // 3600 s give 3600/1800 = 2.0 s, and a single sample defaults to 2 s.
            double passo = am.Count > 1 ? Math.Max(1, dur.TotalSeconds / (am.Count - 1)) : 2;
            int total = am.Count;

            // Counts samples whose state equals the given string exactly, over the whole list each
            // time it is called.
            Func<string, int> conta = est => am.Count(a => a.Estado == est);

            sb.AppendLine("DIAGNÓSTICO DA REDE");
            sb.AppendLine("Período: " + inicio.ToString("dd/MM HH:mm") + " a " + fim.ToString("dd/MM HH:mm")
                + " (" + (int)dur.TotalHours + " h " + dur.Minutes + " min), " + total.ToString("N0", pt)
                + " amostras, uma a cada " + passo.ToString("N1", pt) + " s");
            sb.Append("Estados: ");
            // States are listed from most to least frequent, each with its count and share of the
            // total.
            sb.AppendLine(string.Join("  |  ", (from g in am.GroupBy(a => a.Estado).OrderByDescending(g => g.Count())
                                               select g.Key + " " + g.Count().ToString("N0", pt) + " (" + Pct(100.0 * g.Count() / total) + ")").ToArray()));
            sb.AppendLine();

            // ---------- regras ----------
            var achados = new List<Achado>();
            // Stays 0 unless Windows events are supplied, and is copied into FaltasEnergia at the
            // end.
            int nFaltas = 0;

            // 1) Quedas de internet: sequência contínua sem internet alguma
            int isoladas = 0;
            // Runs of two or more consecutive no-internet samples count as outages; a single
            // sample surrounded by working ones is only counted in isoladas.
            var quedas = new List<List<Amostra>>();
            List<Amostra> seq = null;
            foreach (var a in am)
            {
                // Example: OK, X, X, X, OK, X, OK yields one outage of three samples and one
                // isolated sample.
                if (SemInternetReal(a))
                {
                    if (seq == null) seq = new List<Amostra>();
                    seq.Add(a);
                }
                else if (seq != null)
                {
                    // A run ends at the first sample with any working path; its length decides
                    // whether it is an outage or an isolated miss.
                    if (seq.Count >= 2) quedas.Add(seq); else isoladas++;
                    seq = null;
                }
            }
            // Closes a run still open at the end of the list, so an outage lasting until the last
            // sample is not lost.
            if (seq != null) { if (seq.Count >= 2) quedas.Add(seq); else isoladas++; }

            if (quedas.Count > 0)
            {
                var t = new StringBuilder();
                t.AppendLine("QUEDAS DE INTERNET: " + quedas.Count + " período(s) com a internet totalmente fora.");
                // Keeps only the ten longest outages, then lists them chronologically.
                foreach (var q in quedas.OrderByDescending(x => x.Count).Take(10).OrderBy(x => x[0].Quando))
                {
                    // Each sample stands for one interval, so one step is added; samples at
                    // 10:00:00 and 10:00:04 with a 2 s step give 6 s.
                    TimeSpan dq = q[q.Count - 1].Quando - q[0].Quando + TimeSpan.FromSeconds(passo);
                    bool semIp = q.Any(a => a.Estado == "SEM_REDE");
                    // The gateway counts as unreachable when more than half the samples lack a
                    // gateway ping; with 5 samples, 5/2 is 2 in integer division, so 3 or more are
                    // needed.
                    bool semGw = q.Count(a => a.PingGw == null) > q.Count / 2;
                    var de = semIp ? "o computador ficou sem rede/sem IP (cabo, placa ou DHCP)" :
                             semGw ? "sem acesso ao roteador: problema na rede interna (cabo, switch, loop) ou roteador travado" :
                                     "o roteador respondia, mas a internet não: link do provedor ou saída do roteador";
                    t.AppendLine("   " + q[0].Quando.ToString("dd/MM HH:mm:ss") + " a " + q[q.Count - 1].Quando.ToString("HH:mm:ss")
                        + " (" + Duracao(dq) + "): " + de);
                }
                achados.Add(new Achado(0, t.ToString().TrimEnd()));
            }
            else
            {
                achados.Add(new Achado(3, "Nenhuma queda total de internet no período."));
            }

            // 2) Problemas parciais: conexões TCP novas demorando ou falhando (o caso dos sites que não abrem)
            int tcpLento = conta("TCP_LENTO");
            // Share of all samples marked TCP_LENTO; this value also feeds the IPv6 finding level
            // and Analise.PctTcp.
            double pct = 100.0 * tcpLento / total;
            bool cgnat = rota != null && rota.Any(Rede.EhCgnat);
            var comV6 = am.Where(a => a.Ipv6 != null).ToList();
            // Percentage of samples with a known IPv6 result that had IPv6 working, or null when
            // no sample recorded it; for example 40 true out of 100 known gives 40.
            double? pctV6 = comV6.Count > 0 ? (double?)(100.0 * comV6.Count(a => a.Ipv6 == true) / comV6.Count) : null;
            // Low IPv6 means below 50% of measurements when they exist, otherwise the current
            // state's lack of global IPv6; without measurements or state it stays false.
            bool semV6 = pctV6.HasValue ? pctV6.Value < 50 : (rede != null && !rede.Ipv6Global);
            // At 5% or more the finding is a problem: level 0 from 30% upward, level 1 between 5%
            // and 30%.
            if (pct >= 5)
            {
                var t = new StringBuilder();
                t.AppendLine("CONEXÕES NOVAS FALHANDO em " + Pct(pct) + " das amostras, com o ping normal" + (pct >= 30 ? " (nível ruim: sites não abrem, apps não conectam)." : " (perceptivel nos horários de pico)."));
                // Hours with at least 5% TCP_LENTO, worst four first.
                var piores = PorHora(am).Where(h => h.PctTcp >= 5).OrderByDescending(h => h.PctTcp).Take(4).ToList();
                if (piores.Count > 0)
                    t.AppendLine("   Piores horários: " + string.Join(", ", piores.Select(h => h.Inicio.ToString("dd/MM HH") + "h " + Pct(h.PctTcp)).ToArray()));
                t.AppendLine("   Causa provável: limite de conexões simultâneas na saída para a internet" + (cgnat ? " (o provedor usa CGNAT, IP 100.64.x)." : " (CGNAT do provedor ou tabela de conexões do roteador)."));
                t.AppendLine("   O que fazer: pedir ao provedor IPv6 ativo" + (semV6 ? " (este PC ficou sem IPv6 na maior parte do teste)" : "") + ", aumento do limite de portas ou IP público; verificar no roteador se algum aparelho abre conexões demais.");
                achados.Add(new Achado(pct >= 30 ? 0 : 1, t.ToString().TrimEnd()));
            }
            else
            {
                achados.Add(new Achado(3, "Conexões novas abrindo normalmente (" + Pct(pct) + " com atraso no período, nível normal)."));
                // When the overall rate is normal, an hour is still reported if it had at least
                // 10% TCP_LENTO and at least 20 samples, so very short hours cannot produce a
                // peak.
                var picos = PorHora(am).Where(h => h.PctTcp >= 10 && h.Total >= 20).OrderByDescending(h => h.PctTcp).Take(4).ToList();
                if (picos.Count > 0)
                    achados.Add(new Achado(2, "Picos de conexões lentas em alguns horários: " + string.Join(", ", picos.Select(h => h.Inicio.ToString("dd/MM HH") + "h " + Pct(h.PctTcp)).ToArray()) + ". Costumam coincidir com o horário de maior uso; se piorarem, é o mesmo limite de conexões na saída" + (cgnat ? " (CGNAT)." : ".")));
            }

            // 3) IPv6: ausente, sem saída ou caindo durante o teste
            {
                // Only samples where the IPv6 result was recorded are considered; with none, no
                // IPv6 finding is added here.
                if (comV6.Count > 0)
                {
                    var on = comV6.Where(a => a.Ipv6 == true).ToList();
                    // Since comV6 holds only samples with a value, off holds exactly the samples
                    // where IPv6 was false.
                    var off = comV6.Where(a => a.Ipv6 != true).ToList();
                    Func<List<Amostra>, double> pctTcp = l => l.Count == 0 ? 0 : 100.0 * l.Count(a => a.Estado == "TCP_LENTO") / l.Count;
                    // Samples with IPv6 up but no IPv6 TCP result.
                    int zero = on.Count(a => a.Tcp6 == null);
                    if (off.Count == 0)
                    {
                        // When IPv6 was up throughout, more than 20% of such samples raise a
                        // warning; with 100 samples, 21 missing results qualify and 20 do not.
                        if (zero > on.Count * 0.2)
                            achados.Add(new Achado(1, "IPv6 COM ENDEREÇO MAS SEM SAÍDA em " + Pct(100.0 * zero / on.Count) + " das medições: o computador recebe IPv6, mas as conexões IPv6 para fora falham.\n   Pedir ao provedor para verificar o IPv6 no roteador."));
                        else
                            achados.Add(new Achado(3, "IPv6 ativo durante todo o teste (alivia o limite do CGNAT)."));
                    }
                    else if (on.Count == 0)
                    {
                        achados.Add(new Achado(pct >= 5 ? 1 : 2, "SEM IPv6 DURANTE TODO O TESTE: este computador não recebeu endereço IPv6 de internet (só o local fe80::).\n   Sem IPv6, todo o tráfego passa pelo IPv4" + (cgnat ? " compartilhado do provedor (CGNAT)" : "") + ". Pedir ao provedor o IPv6 ativo e repassado pelo roteador para a rede interna."));
                    }
                    else
                    {
                        // IPv6 ativo em % e quando caiu
                        var mudancas = new List<string>();
                        // Walks the samples in order and records every flip of the IPv6 flag with
                        // its time; only the first 12 flips are printed.
                        bool estado = comV6[0].Ipv6.Value;
                        foreach (var a in comV6) { if (a.Ipv6.Value != estado) mudancas.Add((a.Ipv6.Value ? "voltou " : "caiu ") + a.Quando.ToString("dd/MM HH:mm:ss")); estado = a.Ipv6.Value; }
                        var etxt = new StringBuilder();
                        etxt.AppendLine("O IPv6 CAIU DURANTE O TESTE: ativo em " + Pct(pctV6.Value) + " das medições.");
                        etxt.AppendLine("   " + (comV6[0].Ipv6.Value ? "Começou com IPv6; " : "Começou sem IPv6; ") + string.Join(", ", mudancas.Take(12).ToArray()) + (mudancas.Count > 12 ? " ..." : "") + ".");
                        // The per-group TCP comparison is only shown when both groups have at
                        // least 30 samples, so small groups do not give misleading percentages.
                        if (on.Count >= 30 && off.Count >= 30)
                            etxt.AppendLine("   Conexões novas falhando: " + Pct(pctTcp(on)) + " com IPv6 e " + Pct(pctTcp(off)) + " sem IPv6.");
                        etxt.AppendLine("   O IPv6 precisa voltar sozinho depois de qualquer reinício do roteador (prefixo delegado e anúncio para a rede interna).\n   Levar estes horários ao provedor.");
                        // Becomes level 0 only when both groups are large enough and new
                        // connections failed in at least 30% of the samples without IPv6;
                        // otherwise level 1.
                        achados.Add(new Achado((on.Count >= 30 && off.Count >= 30 && pctTcp(off) >= 30) ? 0 : 1, etxt.ToString().TrimEnd()));
                    }
                }
            }

            // 4) DNS
            {
                int fail = conta("SEM_DNS");
                if (fail > 0)
                {
                    double pctDns = 100.0 * fail / total;
                    // Counts failed DNS samples by the recorded response text; samples without a
                    // response are left out of the breakdown but still count as failures.
                    var porResp = am.Where(a => a.Estado == "SEM_DNS" && !string.IsNullOrEmpty(a.DnsResposta))
                        .GroupBy(a => a.DnsResposta).ToDictionary(g => g.Key, g => g.Count());
                    // The server named in the text is the first non-empty server recorded in any
                    // sample, not necessarily the one that failed.
                    string usado = am.Select(a => a.Dns).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "?";
                    var t = new StringBuilder();
                    t.Append("DNS FALHANDO em " + Pct(pctDns) + " das amostras (servidor " + usado + ")");
                    t.AppendLine(porResp.Count > 0 ? ": respostas " + string.Join(", ", porResp.Select(kv => kv.Key + " " + kv.Value).ToArray()) + "." : ".");
                    if (porResp.ContainsKey("REFUSED"))
                        t.AppendLine("   O servidor DNS RECUSA as consultas desta rede: o DHCP está entregando um DNS que não atende este link\n   (DNS institucional ou de outro provedor). Trocar o DNS do DHCP para 1.1.1.1 e 8.8.8.8.");
                    else
                        t.AppendLine("   O servidor DNS não respondeu. Teste outro DNS (1.1.1.1 / 8.8.8.8) no DHCP do roteador.");
                    // Level 0 from 5% of samples; otherwise level 1 if there were at least 10
                    // failures, at least 1%, or any REFUSED answer; otherwise level 2. For
                    // example, 3 failures in 1000 samples with no REFUSED give level 2.
                    int niv = pctDns >= 5 ? 0 : (fail >= 10 || pctDns >= 1 || porResp.ContainsKey("REFUSED") ? 1 : 2);
                    achados.Add(new Achado(niv, t.ToString().TrimEnd()));
                }
            }

            // 5) SO / rede do computador
            {
                // Any two distinct non-empty DHCP server values across the test produce a grave
                // finding; empty values are ignored, so a fixed IP never triggers it.
                var dhcps = am.Select(a => a.Dhcp).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                if (dhcps.Count > 1) achados.Add(new Achado(0, "MAIS DE UM SERVIDOR DHCP entregou IP a este computador: " + string.Join(", ", dhcps.ToArray()) + ".\n   Algum aparelho (roteador esquecido, ONU, AP em modo roteador) está distribuindo IP na rede. Desligue o DHCP dele."));

                // Same distinct-value test for the gateway MAC; a second MAC at any point is
                // reported as grave.
                var gmacs = am.Select(a => a.GatewayMac).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                if (gmacs.Count > 1) achados.Add(new Achado(0, "O ROTEADOR MUDOU DE MAC durante o teste: " + string.Join(", ", gmacs.ToArray()) + ".\n   Outro aparelho está usando o IP do gateway (conflito de IP ou ARP spoofing). Procure esses MACs na aba Dispositivos."));

                var meusIps = am.Select(a => a.IP).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                if (meusIps.Count > 1) achados.Add(new Achado(1, "O IP deste computador mudou durante o teste: " + string.Join(", ", meusIps.ToArray()) + "."));

                // 5.1) Tempestade de broadcast (loop de cabo): pico de pacotes não-unicast
                int tempAm = am.Count(a => a.Tempestade);
                // Non-unicast rates from the samples that recorded one; the peak shown in the
                // storm texts is taken from this list.
                var naoUni = am.Where(a => a.NaoUnicastSeg != null).Select(a => a.NaoUnicastSeg.Value).ToList();
                // Three or more flagged storm samples are grave; one or two are reported as an
                // isolated peak at level 2 with their times.
                if (tempAm >= 3)
                {
                    var t = new StringBuilder();
                    t.AppendLine("TEMPESTADE DE BROADCAST em " + tempAm + " amostras (pico de " + naoUni.Max() + " pacotes/s; o normal é abaixo de 100).");
                    t.AppendLine("   Causa provável: loop de cabo, switch com defeito ou aparelho inundando a rede. Tire um cabo por vez até a rede voltar.");
                    // Each capture text is indented so its continuation lines stay under the
                    // "Captura" line.
                    if (capturas != null) foreach (var c in capturas) t.AppendLine("   Captura " + c.TrimEnd().Replace("\n", "\n   "));
                    achados.Add(new Achado(0, t.ToString().TrimEnd()));
                }
                else if (tempAm > 0)
                {
                    var t = new StringBuilder();
                    t.AppendLine("Pico isolado de broadcast em " + tempAm + " amostra(s) (" + naoUni.Max() + " pacotes/s em " + string.Join(", ", am.Where(a => a.Tempestade).Select(a => a.Quando.ToString("dd/MM HH:mm:ss")).ToArray()) + "), sem se repetir. Normal quando vários computadores ligam ao mesmo tempo.");
                    if (capturas != null) foreach (var c in capturas) t.AppendLine("   Captura " + c.TrimEnd().Replace("\n", "\n   "));
                    achados.Add(new Achado(2, t.ToString().TrimEnd()));
                }
                else if (naoUni.Count > 0)
                    achados.Add(new Achado(3, "Sem tempestade de broadcast (média " + naoUni.Average().ToString("N0", pt) + "/s, pico " + naoUni.Max() + "/s)."));

                // Falhas isoladas de ping ao gateway: uma amostra isolada é normal; muitas são sintoma de perda local
                int pingGwFalhas = am.Count(a => a.Estado == "SEM_GATEWAY" && !SemInternetReal(a));
                // Only gateway ping failures where the internet still answered are counted, so
                // samples already inside an outage are excluded.
                if (pingGwFalhas > 0)
                {
                    // Rate per hour, but for tests of 6 minutes or less the raw count is used; 30
                    // failures over 2 h give 15 per hour, which with 10 or more failures is level
                    // 1.
                    double porHora = dur.TotalHours > 0.1 ? pingGwFalhas / dur.TotalHours : pingGwFalhas;
                    if (porHora > 10 && pingGwFalhas >= 10)
                        achados.Add(new Achado(1, "Perdas pequenas até o roteador: " + pingGwFalhas + " falhas isoladas (" + porHora.ToString("N1", pt) + " por hora), com a internet passando.\n   Indica perda de pacotes ou atraso de ARP no caminho até o roteador (cabo, porta de switch ou switch). Compare com um PC em outro switch."));
                    else
                        achados.Add(new Achado(2, pingGwFalhas + " falha(s) isolada(s) de ping ao roteador com a internet funcionando. Normal: o roteador deixa de responder ping quando está ocupado."));
                }
                // Single no-internet samples counted during outage detection are reported here as
                // informational.
                if (isoladas > 0)
                    achados.Add(new Achado(2, isoladas + " amostra(s) isolada(s) sem internet (uma só, sem continuidade). Normal em pequena quantidade."));

                // Wi-Fi
                var comWifi = am.Where(a => !string.IsNullOrEmpty(a.Bssid)).ToList();
                if (comWifi.Count > 0)
                {
                    int troca = 0;
                    // AP changes are counted between consecutive Wi-Fi samples only, so wired
                    // samples in between do not break or add a change.
                    for (int i = 1; i < comWifi.Count; i++) if (comWifi[i].Bssid != comWifi[i - 1].Bssid) troca++;
                    // Unparseable signal texts come back as -1 and are dropped, so the average and
                    // minimum use only real readings.
                    var sinais = comWifi.Select(a => ParseSinal(a.Sinal)).Where(s => s >= 0).ToList();
                    string txt = "Wi-Fi: " + comWifi.Select(a => a.Bssid).Distinct().Count() + " ponto(s) de acesso usado(s), " + troca + " troca(s) de AP";
                    if (sinais.Count > 0) txt += ", sinal médio " + sinais.Average().ToString("N0", pt) + "% (mínimo " + sinais.Min() + "%)";
                    txt += ". Canais: " + string.Join(", ", comWifi.Select(a => a.Canal).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToArray()) + ".";
                    // An average below 50% raises the Wi-Fi finding from level 2 to level 1.
                    bool sinalFraco = sinais.Count > 0 && sinais.Average() < 50;
                    if (sinalFraco) txt += "\n   Sinal fraco: aproxime o computador do AP ou acrescente um ponto de acesso.";
                    achados.Add(new Achado(sinalFraco ? 1 : 2, txt));
                }

                // Route information needs both the current state and at least one hop; its IPv6
                // line prefers the measured percentage over the current state.
                if (rede != null && rota != null && rota.Count > 0)
                {
                    string obs = ObsRota(rede, rota);
                    var rotaInfo = "Rota: " + string.Join(" > ", rota.ToArray());
                    // Informational only, level 2, whatever the route observation says.
                    achados.Add(new Achado(2, rotaInfo + (obs != null ? "\n   " + obs : "") + "\n   IPv6 neste computador: " + (pctV6 != null ? ("ativo em " + Pct(pctV6.Value) + " das medições") : (rede.Ipv6Global ? "ativo (alivia o CGNAT)" : "inativo"))));
                }

                // Eventos do Windows
                if (eventos != null)
                {
                    var semIp = eventos.Where(e => e.Contains("evento 4199")).ToList();   // conflito de IP
                    var semPorta = eventos.Where(e => e.Contains("evento 4227")).ToList();  // porta TCP esgotada (Tcpip)
                    if (semIp.Count > 0)
                    {
                        string ipAtual = rede != null ? rede.IP : null;
                        // With no current network state, ipAtual is null and the conflict is
                        // always reported as an old IP, at level 1.
                        bool atual = ipAtual != null && semIp.Any(c => c.Contains(" " + ipAtual + " "));
                        achados.Add(new Achado(atual ? 0 : 1, (atual ? "O WINDOWS REGISTROU CONFLITO DE IP com o IP atual deste PC" : "O Windows registrou conflito de IP com um IP que este PC já não usa") + " (" + semIp.Count + "x nos últimos 7 dias). A mensagem traz o MAC do outro aparelho:\n   " + string.Join("\n   ", semIp.Take(5).ToArray())));
                    }

                    // Queda de energia: eventos de desligamento inesperado do Windows
                    var faltas = eventos.Where(e => e.Contains("evento 6008")).ToList();
                    // Lines with "evento 41 " are only used when no 6008 line exists; the trailing
                    // space keeps "evento 4199" from matching.
                    if (faltas.Count == 0) faltas = eventos.Where(e => e.Contains("evento 41 ")).ToList();
                    // Recorded whether or not a finding follows, so FaltasEnergia is 0 when no
                    // matching lines exist.
                    nFaltas = faltas.Count;
                    if (faltas.Count > 0)
                        achados.Add(new Achado(1, "FALTA DE ENERGIA: este computador desligou sem ser desligado " + faltas.Count + "x nos últimos 7 dias:\n   " + string.Join("\n   ", faltas.Skip(Math.Max(0, faltas.Count - 8)).ToArray()) + "\n   Os equipamentos de rede (ONU, roteador, switch) provavelmente desligaram junto; ao religar, o roteador pode voltar sem IPv6.\n   Use nobreak na ONU, no roteador e no switch (e neste computador, para o teste não parar)."));
                    if (semPorta.Count > 0)
                        achados.Add(new Achado(2, "Portas de saída esgotadas neste PC (evento 4227) " + semPorta.Count + "x nos últimos 7 dias. Poucas vezes é consequência de conexões falhando; muitas vezes indica programa abrindo conexões demais."));
                }
                if (nDispositivos > 0)
                    achados.Add(new Achado(2, nDispositivos + " aparelhos encontrados na varredura (veja a aba Dispositivos)."));
            }

            // ---------- saída ----------
            string[] rotu = { "[GRAVE]   ", "[ATENÇÃO] ", "[INFO]    ", "[OK]      " };
            sb.AppendLine("ACHADOS");
            // OrderBy is stable, so findings of the same level keep the order in which the rules
            // added them.
            foreach (var a in achados.OrderBy(x => x.Nivel))
                sb.AppendLine(rotu[a.Nivel] + a.Texto.Replace("\n", "\n          "));
            sb.AppendLine();

            sb.AppendLine("POR HORA");
            sb.AppendLine("Hora        Amostras    OK     Conexões lentas   Sem internet");
            // Each hour bucket has at least one sample, so the division by Total is always
            // defined.
            foreach (var h in PorHora(am))
                sb.AppendLine(h.Inicio.ToString("dd/MM HH") + "h   "
                    + h.Total.ToString().PadLeft(7) + "  " + Pct(100.0 * h.Ok / h.Total).PadLeft(7)
                    + "   " + Pct(h.PctTcp).PadLeft(12) + "   " + Pct(h.PctSemInternet).PadLeft(10));
            sb.AppendLine();
            sb.AppendLine("COMO LER");
            sb.AppendLine("Conexões lentas (TCP_LENTO): ping ok, mas abrir conexão nova falha ou demora mais de 1 s. Até 5% é normal; acima de 30% a internet fica ruim.");
            sb.AppendLine("Sem internet: nenhum ping e nenhuma conexão para fora funcionou. Uma amostra isolada é normal; várias seguidas são queda.");
            sb.AppendLine("SEM_GATEWAY isolado com a internet funcionando: o roteador só deixou de responder ping a ele mesmo.");

            ret.Texto = sb.ToString();
            ret.Achados = achados.OrderBy(x => x.Nivel).ToList();
            ret.Horas = PorHora(am);
            ret.Inicio = inicio; ret.Fim = fim; ret.Total = total; ret.Quedas = quedas.Count;
            // Summary fields are all percentages of the full sample count, computed again over the
            // whole list.
            ret.PctOk = 100.0 * conta("OK") / total;
            ret.PctTcp = pct;
            // Uses the same no-internet predicate as outage detection, so isolated misses are
            // included here too.
            ret.PctSemInternet = 100.0 * am.Count(SemInternetReal) / total;
            ret.Cgnat = cgnat;
            ret.PctIpv6 = pctV6;
            ret.FaltasEnergia = nFaltas;
            return ret;
        }

        // "43%" -> 43
        private static int ParseSinal(string s)
        {
            // Returns -1 for missing text, so callers can filter it out as an invalid reading.
            if (string.IsNullOrEmpty(s)) return -1;
            // Keeps only the digits, so "43%" becomes "43"; text without digits gives an empty
            // string, TryParse fails, and -1 is returned.
            var d = new string(s.Where(char.IsDigit).ToArray());
            int n; return int.TryParse(d, out n) ? n : -1;
        }

        private static string Duracao(TimeSpan d)
        {
            // Durations of a minute or more print whole minutes plus leftover seconds, so 75 min 0
            // s stays in minutes instead of hours; shorter ones print whole seconds only.
            if (d.TotalMinutes >= 1) return (int)d.TotalMinutes + " min " + d.Seconds + " s";
            return (int)d.TotalSeconds + " s";
        }
    }
}
