/*
 * Scans the subnet described by the given network state and returns one Dispositivo per address,
 * sorted numerically. ExecutarAsync pings every host address with at most 96 pings in flight. It
 * then merges the responders with the address-to-MAC map from Rede.TabelaArp and resolves names in
 * parallel, giving each lookup 1.5 s. Progress runs 0–90 while pinging, 92 after the merge and 100
 * at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DiagRede
{
    public static class Varredura
    {
        public static uint ParaHost(string ip) { byte[] b = IPAddress.Parse(ip).GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
        public static string DeHost(uint v) { return (v >> 24 & 255) + "." + (v >> 16 & 255) + "." + (v >> 8 & 255) + "." + (v & 255); }

        public static List<Dispositivo> Executar(EstadoRede e, Action<int> progresso, CancellationToken ct)
        {
            // Blocks the calling thread until the whole scan, including name lookups, has
            // finished.
            return ExecutarAsync(e, progresso, ct).GetAwaiter().GetResult();
        }

        public static async Task<List<Dispositivo>> ExecutarAsync(EstadoRede e, Action<int> progresso, CancellationToken ct)
        {
            var res = new List<Dispositivo>();
            if (e == null || e.IP == null) return res;
            // Prefixes outside 22–30 fall back to /24, so a sweep covers at most 1022 hosts (/22)
            // and at least 2 (/30).
            int prefixo = e.Prefixo; if (prefixo < 22 || prefixo > 30) prefixo = 24;
            uint host = ParaHost(e.IP);
            // For /24 the mask is 0xFFFFFF00, and qtd leaves out the network and broadcast
            // addresses: 2^8 − 2 = 254.
            uint mascara = uint.MaxValue << (32 - prefixo);
            uint rede = host & mascara;
            int qtd = (int)Math.Pow(2, 32 - prefixo) - 2;
            var vivos = new ConcurrentBag<string>();
            var limite = new SemaphoreSlim(96);
            int feitos = 0;
            var tasks = new List<Task>();
            for (int i = 1; i <= qtd; i++)
            {
                string alvo = DeHost(rede + (uint)i);
                // Every finished ping bumps the shared counter, and every eighth one reports
                // progress scaled to 0–90; for example, 128 of 254 reports 45.
                tasks.Add(PingarAsync(alvo, limite, vivos, ct).ContinueWith(t => { int f = Interlocked.Increment(ref feitos); if (progresso != null && f % 8 == 0) progresso(f * 90 / qtd); }));
            }
            await Task.WhenAll(tasks);
            // The continuations run even for cancelled pings, so WhenAll completes normally and
            // cancellation has to be checked here.
            ct.ThrowIfCancellationRequested();
            var arp = Rede.TabelaArp(e.IfIndex);
            var vivosSet = new HashSet<string>(vivos);
            var alcance = new HashSet<string>(vivos);
            // Map entries are kept only inside the subnet and not on its network or broadcast
            // address, so hosts that ignore ping still appear.
            foreach (var ip in arp.Keys) { uint v = ParaHost(ip); if ((v & mascara) == rede && v != rede && v != (rede | ~mascara)) alcance.Add(ip); }
            alcance.Add(e.IP);
            foreach (var ip in alcance.OrderBy(x => ParaHost(x)))
            {
                var d = new Dispositivo();
                d.IP = ip; d.MAC = arp.TryGetValue(ip, out string m) ? m : "";
                var notas = new List<string>();
                if (ip == e.IP) notas.Add("este computador");
                if (ip == e.Gateway) notas.Add("roteador (gateway)");
                if (!vivosSet.Contains(ip) && ip != e.IP) notas.Add("não responde ping");
                d.Obs = string.Join(", ", notas.ToArray());
                res.Add(d);
            }
            if (progresso != null) progresso(92);
            var nomes = new List<Task>();
            foreach (var d in res)
            {
                nomes.Add(Task.Run(async () =>
                {
                    try
                    {
                        var h = Dns.GetHostEntryAsync(d.IP);
                        // The lookup is abandoned after 1500 ms. A result that merely echoes the
                        // address is not used as a name, and failures leave Nome unset.
                        if (await Task.WhenAny(h, Task.Delay(1500)) == h && h.Status == TaskStatus.RanToCompletion)
                        {
                            string nome = h.Result.HostName;
                            if (nome != d.IP) d.Nome = nome;
                        }
                    }
                    catch { }
                    if (d.IP == e.IP && string.IsNullOrEmpty(d.Nome)) d.Nome = Environment.MachineName;
                    if (d.IP == e.IP && string.IsNullOrEmpty(d.MAC) && e.Nic != null)
                    {
                        byte[] pf = e.Nic.GetPhysicalAddress().GetAddressBytes();
                        // Formats the adapter's bytes as uppercase hex pairs joined by hyphens,
                        // e.g. 00-1A-2B-3C-4D-5E.
                        d.MAC = string.Join("-", Array.ConvertAll(pf, b => b.ToString("X2")));
                    }
                    Fabricantes.Identificar(d);
                }));
            }
            await Task.WhenAll(nomes);
            if (progresso != null) progresso(100);
            return res;
        }

        private static async Task PingarAsync(string alvo, SemaphoreSlim limite, ConcurrentBag<string> vivos, CancellationToken ct)
        {
            // Takes one of 96 slots, and the finally block always releases it.
            await limite.WaitAsync(ct);
            try
            {
                using (var p = new Ping())
                {
                    // Uses an 800 ms timeout; errors and unsuccessful replies simply leave the
                    // address out of vivos.
                    try { PingReply r = await p.SendPingAsync(alvo, 800); if (r.Status == IPStatus.Success) vivos.Add(alvo); }
                    catch { }
                }
            }
            finally { limite.Release(); }
        }
    }
}
