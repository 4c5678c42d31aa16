/*
 * Gathers diagnostic data for the active connection through the .NET network classes and direct
 * calls into iphlpapi and kernel32. Estado picks the interface and returns an EstadoRede. Its
 * IfIndex can be passed to TabelaArp to keep only neighbours on that interface, and its Nic can be
 * passed to Contadores. Ping1, Tcp1, Dns1 and Rota each probe one target and report failure as
 * null or "*" instead of throwing. Wifi parses netsh text and Eventos queries the System log. The
 * only shared state is the random generator that Dns1 locks to pick query ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DiagRede
{
    public static class Rede
    {
        /// <summary>
        /// Both iphlpapi functions return a Win32 error code where zero means success, which is how
        /// Estado and TabelaArp test them.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);
        [DllImport("iphlpapi.dll")]
        static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        public static bool EhAdmin()
        {
            // Any failure reading the current identity counts as not administrator, so true comes
            // only from a successful role check.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // ES_CONTINUOUS | ES_SYSTEM_REQUIRED enquanto ligado; só ES_CONTINUOUS para liberar
        public static void ManterAcordado(bool ligar)
        {
            // The execution state belongs to the calling thread, so a release clears only what was
            // set from that same thread; errors from the native call are ignored.
            try { SetThreadExecutionState(ligar ? 0x80000001u : 0x80000000u); }
            catch { }
        }

        // ---------- Estado da interface ligada ----------
        public static EstadoRede Estado()
        {
            NetworkInterface nic = null;
            try
            {
                uint ifIndex;
                // GetBestInterface only consults the routing table for a public destination and
                // sends no traffic.
                if (GetBestInterface(ParaUInt(IPAddress.Parse("8.8.8.8")), out ifIndex) == 0)
                    nic = PorIndice((int)ifIndex);
            }
            catch { }

            // The routed interface is rejected when it is not up or has no IPv4 gateway. The
            // fallback takes the first up, non-loopback interface with an IPv4 gateway, in
            // enumeration order, and Estado returns null when none qualifies.
            if (nic == null || GatewayIPv4(nic) == null || nic.OperationalStatus != OperationalStatus.Up)
            {
                nic = null;
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (GatewayIPv4(n) == null) continue;
                    nic = n; break;
                }
            }
            if (nic == null) return null;

            var props = nic.GetIPProperties();
            var e = new EstadoRede();
            e.Nic = nic;
            e.Interface = nic.Name;
            e.SemFio = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            try { e.IfIndex = props.GetIPv4Properties().Index; } catch { }

            foreach (var ua in props.UnicastAddresses)
            {
                var ip = ua.Address;
                if (ip.AddressFamily == AddressFamily.InterNetwork && e.IP == null)
                {
                    e.IP = ip.ToString();
                    // Only the first IPv4 address is kept; if PrefixLength cannot be read, a /24
                    // prefix is assumed.
                    try { e.Prefixo = ua.PrefixLength; } catch { e.Prefixo = 24; }
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6 && !ip.IsIPv6LinkLocal)
                {
                    // A non-link-local address counts as global when it lies in 2000::/3, that is
                    // when the top three bits are 001; for example 0x2A & 0xE0 = 0x20.
                    byte first = ip.GetAddressBytes()[0];
                    if ((first & 0xE0) == 0x20) e.Ipv6Global = true;
                }
            }
            var gw = GatewayIPv4(nic);
            e.Gateway = gw == null ? null : gw.ToString();
            try
            {
                // Only the first IPv4 DHCP server is kept, and an exception leaves Dhcp unset;
                // every IPv4 DNS server is added in order.
                foreach (var d in props.DhcpServerAddresses)
                    if (d.AddressFamily == AddressFamily.InterNetwork) { e.Dhcp = d.ToString(); break; }
            }
            catch { }
            foreach (var d in props.DnsAddresses)
                if (d.AddressFamily == AddressFamily.InterNetwork) e.Dns.Add(d.ToString());

            // Speed is in bits per second and integer division truncates, so 866700000 becomes 866
            // Mbps.
            try { e.VelocidadeMbps = nic.Speed / 1000000L; } catch { }
            return e;
        }

        /// <summary>
        /// GetAddressBytes yields network byte order and BitConverter reads those bytes as they
        /// lie, so the value keeps the in-memory layout the native API takes.
        /// </summary>
        static uint ParaUInt(IPAddress ip) { return BitConverter.ToUInt32(ip.GetAddressBytes(), 0); }
        static IPAddress GatewayIPv4(NetworkInterface n)
        {
            try
            {
                foreach (var g in n.GetIPProperties().GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
                        return g.Address;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Matches a native index by IPv4 index. Interfaces without IPv4 throw and are skipped, and
        /// null means no match.
        /// </summary>
        static NetworkInterface PorIndice(int idx)
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try { if (n.GetIPProperties().GetIPv4Properties().Index == idx) return n; }
                catch { }
            }
            return null;
        }

        // ---------- Conectividade ----------
        public static int? Ping1(string alvo, int ms)
        {
            // Gives the round-trip milliseconds only for a successful echo; timeouts, error
            // replies and exceptions such as an unresolvable name all give null.
            try
            {
                using (var p = new Ping())
                {
                    var r = p.Send(alvo, ms);
                    if (r.Status == IPStatus.Success) return (int)r.RoundtripTime;
                }
            }
            catch { }
            return null;
        }

        public static int? Tcp1(string alvo, int porta, int ms)
        {
            // An IPv6 literal needs a socket of the IPv6 family; host names and IPv4 literals use
            // the default client.
            IPAddress ip; bool v6 = IPAddress.TryParse(alvo, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
            var cli = v6 ? new TcpClient(AddressFamily.InterNetworkV6) : new TcpClient();
            try
            {
                var sw = Stopwatch.StartNew();
                var t = cli.ConnectAsync(alvo, porta);
                // A false from Wait means the timeout passed. The finally block closes the client
                // and drops any pending connect. For a host name, the time includes resolving it.
                if (t.Wait(ms) && cli.Connected) return (int)sw.ElapsedMilliseconds;
            }
            catch { }
            finally { try { cli.Close(); } catch { } }
            return null;
        }

        public static string NomeRcode(int r)
        {
            // The code comes from the low four bits of the header's fourth byte; an unnamed value
            // such as 4 comes back as "RCODE 4".
            switch (r) { case 0: return "OK"; case 2: return "SERVFAIL"; case 3: return "NXDOMAIN"; case 5: return "REFUSED"; default: return "RCODE " + r; }
        }

        /// <summary>
        /// Shared by every call to Dns1, so access is locked.
        /// </summary>
        static readonly Random sorteio = new Random();

        public static int? Dns1(string servidor, string nome, int ms, out string resposta)
        {
            resposta = "SEM RESPOSTA";
            try
            {
                var ip = IPAddress.Parse(servidor);
                int id;
                // The upper bound of Next is exclusive, so ids run from 1 to 0xFFFE; the id is
                // written big-endian.
                lock (sorteio) id = sorteio.Next(1, 0xFFFF);
                var msg = new List<byte>();
                msg.Add((byte)(id >> 8)); msg.Add((byte)id);
                // Flags 0x0100 set recursion desired, the question count is 1, and the six zero
                // bytes are the answer, authority and additional counts.
                msg.Add(1); msg.Add(0);
                msg.Add(0); msg.Add(1);
                msg.AddRange(new byte[6]);
                // Each label is written as a length byte followed by its ASCII bytes, so "a.com"
                // becomes 1 'a' 3 'c' 'o' 'm', followed by the zero terminator.
                foreach (var parte in nome.Split('.'))
                {
                    msg.Add((byte)parte.Length);
                    msg.AddRange(Encoding.ASCII.GetBytes(parte));
                }
                // After the terminator come QTYPE 1 (A record) and QCLASS 1 (Internet).
                msg.Add(0); msg.Add(0); msg.Add(1); msg.Add(0); msg.Add(1);

                using (var udp = new UdpClient(ip.AddressFamily))
                {
                    // Receive throws once ms passes with no datagram; the catch then returns null
                    // with resposta still "SEM RESPOSTA".
                    udp.Client.ReceiveTimeout = ms;
                    var sw = Stopwatch.StartNew();
                    udp.Send(msg.ToArray(), msg.Count, new IPEndPoint(ip, 53));
                    var ve = new IPEndPoint(ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    // Short datagrams and replies with another id are skipped. A matching reply
                    // returns its RCODE name and elapsed time, even for an error code.
                    while (sw.ElapsedMilliseconds < ms)
                    {
                        byte[] b = udp.Receive(ref ve);
                        if (b.Length < 12) continue;
                        if (((b[0] << 8) | b[1]) != id) continue;
                        resposta = NomeRcode(b[3] & 0x0F);
                        return (int)sw.ElapsedMilliseconds;
                    }
                }
            }
            catch { }
            return null;
        }

        // ---------- Tabela ARP ----------
        public static Dictionary<string, string> TabelaArp(int ifIndex)
        {
            var mapa = new Dictionary<string, string>();
            int size = 0;
            // The call with no buffer only reports the size needed; if the table grows before the
            // second call, that call fails and an empty map is returned.
            GetIpNetTable(IntPtr.Zero, ref size, false);
            if (size <= 0) return mapa;
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetIpNetTable(buf, ref size, false) != 0) return mapa;
                // The row count comes first, followed by 24-byte rows: index at 0, address length
                // at 4, MAC from 8, IPv4 at 16, type at 20.
                int n = Marshal.ReadInt32(buf);
                for (int i = 0; i < n; i++)
                {
                    IntPtr row = new IntPtr(buf.ToInt64() + 4 + i * 24);
                    int idx = Marshal.ReadInt32(row, 0);
                    int len = Marshal.ReadInt32(row, 4);
                    int tipo = Marshal.ReadInt32(row, 20);
                    // Rows of type 2 and physical addresses shorter than six bytes are skipped; an
                    // ifIndex of 0 keeps every interface.
                    if (tipo == 2 || len < 6) continue;
                    if (ifIndex != 0 && idx != ifIndex) continue;
                    var mac = new byte[6];
                    bool zero = true;
                    for (int j = 0; j < 6; j++) { mac[j] = Marshal.ReadByte(row, 8 + j); if (mac[j] != 0) zero = false; }
                    if (zero) continue;
                    if (Array.TrueForAll(mac, b => b == 0xFF)) continue;
                    // A repeated IP keeps the MAC from the last row, formatted "AA-BB-CC-DD-EE-FF"
                    // to match the keys in Fabricantes.
                    uint ip = (uint)Marshal.ReadInt32(row, 16);
                    string ipTxt = new IPAddress(BitConverter.GetBytes(ip)).ToString();
                    mapa[ipTxt] = string.Join("-", Array.ConvertAll(mac, b => b.ToString("X2")));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return mapa;
        }

        // ---------- Wi-Fi ----------
        public static InfoWifi Wifi()
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "wlan show interfaces");
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
                // netsh writes in the OEM code page, so decoding with it keeps accented labels
                // intact.
                psi.StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using (var p = Process.Start(psi))
                {
                    string txt = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);
                    var w = new InfoWifi();
                    w.Ssid = Campo(txt, "SSID");
                    w.Bssid = Campo(txt, "BSSID");
                    w.Sinal = Campo(txt, "Sinal|Signal");
                    w.Canal = Campo(txt, "Canal|Channel");
                    // Null when neither SSID nor BSSID was found; any exception also gives null.
                    return (w.Bssid == null && w.Ssid == null) ? null : w;
                }
            }
            catch { return null; }
        }

        static string Campo(string txt, string chave)
        {
            // The key is a regex fragment, so "Sinal|Signal" matches either language, and the
            // line-start anchor keeps "SSID" off the "BSSID" line. The first match is returned
            // trimmed.
            var m = System.Text.RegularExpressions.Regex.Match(txt, @"^\s*(" + chave + @")\s*:\s*(.+?)\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            return m.Success ? m.Groups[2].Value : null;
        }

        // ---------- Rota ----------
        public static List<string> Rota(string destino, int saltos)
        {
            var lista = new List<string>();
            // Each pass raises the TTL by one, so hop n answers TtlExpired. The list gets that
            // address or "*", and the loop stops when the destination replies.
            for (int ttl = 1; ttl <= saltos; ttl++)
            {
                string cel = "*";
                try
                {
                    using (var p = new Ping())
                    {
                        // Each probe waits up to 1500 ms, so ten silent hops take about 15
                        // seconds.
                        var r = p.Send(destino, 1500, new byte[32], new PingOptions(ttl, true));
                        if (r.Status == IPStatus.TtlExpired || r.Status == IPStatus.Success)
                            if (r.Address != null) cel = r.Address.ToString();
                        lista.Add(cel);
                        if (r.Status == IPStatus.Success) break;
                    }
                }
                catch { lista.Add(cel); }
            }
            return lista;
        }

        // ---------- CGNAT ----------
        public static bool EhCgnat(string ip)
        {
            IPAddress a;
            if (ip == null || !IPAddress.TryParse(ip, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
        }
        public static bool EhPrivado(string ip)
        {
            IPAddress a;
            if (ip == null || !IPAddress.TryParse(ip, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168);
        }

        // ---------- Contadores da interface ----------
        public static long[] Contadores(NetworkInterface nic)
        {
            try
            {
                var s = nic.GetIPStatistics();
                // Returns non-unicast received, then all received packets, or null if the
                // statistics cannot be read.
                return new long[] { s.NonUnicastPacketsReceived, s.UnicastPacketsReceived + s.NonUnicastPacketsReceived };
            }
            catch { return null; }
        }

        // ---------- Eventos de energia/rede ----------
        public static List<string> Eventos(int dias)
        {
            var lista = new List<string>();
            // The log's types are only touched inside LerEventos, so where they don't exist (Mono)
            // the failure to load them also lands in this catch.
            try { LerEventos(dias, lista); }
            catch (Exception ex) { lista.Add("(não foi possível ler o log de eventos: " + ex.Message + ")"); }
            return lista;
        }

        static void LerEventos(int dias, List<string> lista)
        {
            // The window is in milliseconds, so dias = 7 gives 604800000; long arithmetic
            // avoids int overflow past 24 days.
            string xpath = "*[System[(EventID=4199 or EventID=4227 or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='EventLog'] and EventID=6008)) and TimeCreated[timediff(@SystemTime) <= " + (dias * 24L * 3600L * 1000L) + "]]]";
            var q = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName, xpath);
            using (var r = new System.Diagnostics.Eventing.Reader.EventLogReader(q))
            {
                System.Diagnostics.Eventing.Reader.EventRecord ev;
                while ((ev = r.ReadEvent()) != null)
                {
                    using (ev)
                    {
                        string msg = ""; try { msg = ev.FormatDescription() ?? ""; } catch { }
                        string quando = ev.TimeCreated == null ? "?" : ev.TimeCreated.Value.ToString("dd/MM HH:mm:ss");
                        // Direction marks are stripped and whitespace collapsed so each event
                        // fits on one line.
                        msg = msg.Replace("\u200E", "").Replace("\u200F", "");
                        lista.Add(quando + "  evento " + ev.Id + "  " + System.Text.RegularExpressions.Regex.Replace(msg, @"\s+", " ").Trim());
                    }
                }
            }
        }
    }
}
