/*
 * Writes one connectivity sample per CSV row and reads such files back. Csv writes the values in
 * Cabecalho order. LerCsv maps columns by header name, so reordered, missing or extra columns are
 * tolerated. Rows without a date are laid on consecutive placeholder days from the year 2000 and
 * then shifted to a real day taken from the folder name or the file's write time. Dividir is the
 * quote-aware splitter used for both header and rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DiagRede
{
    public class Amostra
    {
        /// <summary>
        /// The column order here must match the value order in Csv.
        /// </summary>
        public const string Cabecalho = "Data,Hora,Estado,IP,Gateway,GatewayMAC,DHCP,DNS,PingGW,Ping1111,Ping8888,DNSOk,DNSResposta,Tcp1111,Tcp8888,NaoUnicastSeg,PacotesSeg,Tempestade,SSID,BSSID,Sinal,Canal,IPv6,Tcp6";
        public DateTime Quando;
        public string Estado, IP, Gateway, GatewayMac, Dhcp, Dns, DnsResposta, Ssid, Bssid, Sinal, Canal;
        public int? PingGw, Ping1111, Ping8888, Tcp1111, Tcp8888, NaoUnicastSeg, PacotesSeg;
        public bool DnsOk, Tempestade;
        public bool? Ipv6;
        public int? Tcp6;

        private static string C(object v)
        {
            // Formats with the invariant culture and turns null into an empty field.
            string s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            // A value holding a comma, quote or newline is quoted with inner quotes doubled, so
            // a"b,c becomes "a""b,c".
            if (s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0) s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        public string Csv()
        {
            // Nullable numbers without a value become empty fields, booleans become literal
            // True/False, and an unknown Ipv6 is written empty.
            return string.Join(",", new[] {
                C(Quando.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), C(Quando.ToString("HH:mm:ss", CultureInfo.InvariantCulture)), C(Estado), C(IP), C(Gateway), C(GatewayMac), C(Dhcp), C(Dns), C(PingGw), C(Ping1111), C(Ping8888),
                C(DnsOk ? "True" : "False"), C(DnsResposta), C(Tcp1111), C(Tcp8888), C(NaoUnicastSeg), C(PacotesSeg), C(Tempestade ? "True" : "False"), C(Ssid), C(Bssid), C(Sinal), C(Canal),
                C(Ipv6.HasValue ? (Ipv6.Value ? "True" : "False") : null), C(Tcp6) });
        }

        // linhas sem data vão rolando dia a dia conforme a hora reinicia; no fim, a data
        // vem do nome da pasta (ou da data do arquivo)
        public static List<Amostra> LerCsv(string arquivo)
        {
            var lista = new List<Amostra>();
            string[] linhas = File.ReadAllLines(arquivo, Encoding.UTF8);
            // An empty file or a header-only file yields an empty list.
            if (linhas.Length < 2) return lista;
            List<string> cab = Dividir(linhas[0]);
            var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and stripped of a byte-order mark so the first column still
            // matches; lookups ignore case.
            for (int i = 0; i < cab.Count; i++) col[cab[i].Trim().Trim('\uFEFF')] = i;
            // baseDia is the placeholder day for undated rows, ultimo is the current placeholder
            // day, and lastTime holds the previous row's timestamp.
            DateTime baseDia = new DateTime(2000, 1, 1);
            DateTime ultimo = baseDia;
            DateTime lastTime = DateTime.MinValue;
            bool semData = false;
            for (int n = 1; n < linhas.Length; n++)
            {
                if (linhas[n].Trim() == "") continue;
                List<string> p = Dividir(linhas[n]);
                // g returns null when the header lacks the column or the row is too short, and gi
                // returns null for text that isn't an integer.
                Func<string, string> g = delegate(string nome) { int idx; if (!col.TryGetValue(nome, out idx) || idx >= p.Count) return null; return p[idx]; };
                Func<string, int?> gi = delegate(string nome) { string s = g(nome); int v; return int.TryParse(s, out v) ? (int?)v : null; };
                var a = new Amostra();
                TimeSpan hora;
                // A row whose Hora doesn't parse is skipped entirely.
                if (TimeSpan.TryParse(g("Hora") ?? "", CultureInfo.InvariantCulture, out hora))
                {
                    DateTime dia;
                    if (g("Data") != null && DateTime.TryParseExact(g("Data"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dia)) a.Quando = dia + hora;
                    else
                    {
                        semData = true;
                        a.Quando = ultimo + hora;
                        // Moves to the next day when the time goes back more than a minute: after
                        // 23:59:30, a row at 00:00:10 lands a day later, while a step back of 30 s
                        // stays on the same day.
                        while (lastTime != DateTime.MinValue && a.Quando < lastTime.AddMinutes(-1)) { ultimo = ultimo.AddDays(1); a.Quando = ultimo + hora; }
                    }
                    lastTime = a.Quando;
                    a.Estado = g("Estado"); a.IP = g("IP"); a.Gateway = g("Gateway"); a.GatewayMac = g("GatewayMAC");
                    a.Dhcp = g("DHCP"); a.Dns = g("DNS"); a.DnsResposta = g("DNSResposta");
                    a.PingGw = gi("PingGW"); a.Ping1111 = gi("Ping1111"); a.Ping8888 = gi("Ping8888");
                    a.DnsOk = string.Equals(g("DNSOk"), "True", StringComparison.OrdinalIgnoreCase);
                    a.Tcp1111 = gi("Tcp1111"); a.Tcp8888 = gi("Tcp8888");
                    // Falls back to the BroadcastSeg column when NaoUnicastSeg is missing or not a
                    // number.
                    a.NaoUnicastSeg = gi("NaoUnicastSeg") ?? gi("BroadcastSeg");
                    a.PacotesSeg = gi("PacotesSeg");
                    a.Tempestade = string.Equals(g("Tempestade"), "True", StringComparison.OrdinalIgnoreCase);
                    a.Ssid = g("SSID"); a.Bssid = g("BSSID"); a.Sinal = g("Sinal"); a.Canal = g("Canal");
                    string v6 = g("IPv6");
                    // A missing or empty IPv6 field leaves Ipv6 null instead of false.
                    if (!string.IsNullOrEmpty(v6)) a.Ipv6 = string.Equals(v6, "True", StringComparison.OrdinalIgnoreCase);
                    a.Tcp6 = gi("Tcp6");
                    lista.Add(a);
                }
            }
            // CSV sem data (legado): ajusta pela data da pasta ou, na falta dela,
            // pela data do arquivo, recuando um dia se já passou da meia-noite
            if (semData && lista.Count > 0)
            {
                // Reads a yyyyMMdd-HHmmss pattern from the containing folder's name; the shift is
                // that day minus the placeholder day.
                Match m = Regex.Match(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(arquivo))) ?? "", @"(\d{8})-\d{6}");
                TimeSpan ajuste;
                if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dpasta)) ajuste = dpasta - baseDia;
                else
                {
                    DateTime fim = File.GetLastWriteTime(arquivo);
                    DateTime fimDia = fim.Date;
                    // Assumes the last row was written near the file's write time. If its time of
                    // day is over an hour later than that time, it counts as the previous day:
                    // last row 23:50 and write at 00:05 gives the day before the write.
                    if (lista[lista.Count - 1].Quando.TimeOfDay > fim.TimeOfDay + TimeSpan.FromHours(1)) fimDia = fimDia.AddDays(-1);
                    ajuste = fimDia - lista[lista.Count - 1].Quando.Date;
                }
                // Only rows still in the year 2000 move, so rows with their own Data keep it.
                foreach (var a in lista) if (a.Quando.Year == 2000) a.Quando = a.Quando + ajuste;
            }
            return lista;
        }

        /// <summary>
        /// Splits on commas outside quotes, drops the enclosing quotes and reads a doubled quote as
        /// one. An empty line yields one empty field, and a trailing comma yields a trailing empty
        /// field.
        /// </summary>
        public static List<string> Dividir(string linha)
        {
            var r = new List<string>();
            var sb = new StringBuilder();
            bool aspas = false;
            for (int i = 0; i < linha.Length; i++)
            {
                char c = linha[i];
                if (aspas)
                {
                    if (c == '"') { if (i + 1 < linha.Length && linha[i + 1] == '"') { sb.Append('"'); i++; } else aspas = false; }
                    else sb.Append(c);
                }
                else if (c == '"') aspas = true;
                else if (c == ',') { r.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            r.Add(sb.ToString());
            return r;
        }
    }
}
