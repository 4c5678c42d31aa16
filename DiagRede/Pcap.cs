/*
 * Reads a pcapng file block by block without outside tools, counting only frames sent to broadcast
 * or multicast addresses. Interface Description blocks give each interface's link type, in order
 * of appearance; Enhanced Packet blocks on Ethernet interfaces are inspected. Each counted frame
 * is tallied by source MAC and by a label built from its EtherType and UDP destination port. The
 * result is a short text with the total and the six largest entries of each tally.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DiagRede
{
    /// <summary>
    /// Conta, num arquivo .pcapng, so o que e trafego de broadcast e multicast, por programa.
    /// Nao usa o Wireshark: le o arquivo direto. Da pra abrir o mesmo arquivo no Wireshark se precisar detalhar.
    /// </summary>
    public static class Pcap
    {
        public static string Resumo(string arquivo)
        {
            // Lets the caller show a line instead of failing when the conversion produced no file.
            if (!File.Exists(arquivo)) return "  (arquivo de captura não gerado)";
            byte[] b = File.ReadAllBytes(arquivo);
            var tipoEnlace = new Dictionary<int, int>();   // interface -> tipo do enlace (1 = ethernet)
            int enlaceProx = 0, total = 0, pos = 0;
            var origens = new Dictionary<string, int>();
            var quem = new Dictionary<string, int>();

            // Needs at least the block type, length and one following field before reading.
            while (pos + 12 <= b.Length)
            {
                uint bt = BitConverter.ToUInt32(b, pos);
                int len = (int)BitConverter.ToUInt32(b, pos + 4);
                // A length too small or past the end stops parsing, so a truncated file is
                // summarised up to that point.
                if (len < 12 || pos + len > b.Length) break;

                // Interface IDs are numbered in the order their description blocks appear, hence
                // the running counter.
                if (bt == 0x00000001) tipoEnlace[enlaceProx++] = BitConverter.ToUInt16(b, pos + 8);
                else if (bt == 0x00000006)
                {
                    int iface = (int)BitConverter.ToUInt32(b, pos + 8);
                    // Enhanced Packet layout: interface ID at offset 8, captured length at 20,
                    // frame data from 28.
                    int cap = (int)BitConverter.ToUInt32(b, pos + 20);
                    int p = pos + 28;
                    int tipo;
                    // Only Ethernet frames with a complete 14-byte header that fit inside the file
                    // are examined.
                    if (tipoEnlace.TryGetValue(iface, out tipo) && tipo == 1 && cap >= 14 && p + cap <= b.Length)
                    {
                        bool mcast = (b[p] & 1) == 1;   // broadcast e multicast tem o bit 0 do primeiro octeto ligado
                        if (mcast)
                        {
                            total++;
                            // Source MAC is bytes 6 to 11 of the frame, written as
                            // hyphen-separated hex pairs.
                            string orig = string.Join("-", Enumerable.Range(p + 6, 6).Select(i => b[i].ToString("X2")).ToArray());
                            Somar(origens, orig);

                            // EtherType is big-endian, unlike the little-endian block fields read
                            // above.
                            int tipo2 = b[p + 12] * 256 + b[p + 13];
                            int off = p + 14;
                            string quemEra;
                            // The ARP target address starts 24 bytes into the ARP body, so 14 + 28
                            // = 42 bytes are required.
                            if (tipo2 == 0x0806 && cap >= 42)
                                quemEra = "ARP pedindo " + b[off + 24] + "." + b[off + 25] + "." + b[off + 26] + "." + b[off + 27];
                            else if (tipo2 == 0x0800 && cap >= 34)
                            {
                                // The IHL field counts 32-bit words; the port read is the UDP
                                // destination, and only for protocol 17.
                                int ihl = (b[off] & 0x0F) * 4;
                                int prot = b[off + 9];
                                int porta = prot == 17 && cap >= 14 + ihl + 4 ? b[off + ihl + 2] * 256 + b[off + ihl + 3] : 0;
                                quemEra = "IPv4 " + NomePorta(porta);
                            }
                            else if (tipo2 == 0x86DD && cap >= 58)
                            {
                                // The UDP header is assumed to follow the fixed 40-byte header
                                // directly.
                                int nh = b[off + 6];
                                int porta = nh == 17 ? b[off + 40 + 2] * 256 + b[off + 40 + 3] : 0;
                                quemEra = "IPv6 " + NomePorta(porta);
                            }
                            else quemEra = "tipo 0x" + tipo2.ToString("X4");
                            Somar(quem, quemEra);
                        }
                    }
                }
                pos += len;
            }

            var t = new StringBuilder();
            t.AppendLine("  Quadros de broadcast/multicast capturados: " + total);
            t.AppendLine("  Quem mais enviou:");
            foreach (var kv in origens.OrderByDescending(x => x.Value).Take(6)) t.AppendLine("    " + kv.Value.ToString().PadLeft(6) + "  " + kv.Key);
            t.AppendLine("  O que era:");
            foreach (var kv in quem.OrderByDescending(x => x.Value).Take(6)) t.AppendLine("    " + kv.Value.ToString().PadLeft(6) + "  " + kv.Key);
            return t.ToString();
        }

        /// <summary>
        /// A missing key reads as 0, so the first occurrence stores 1.
        /// </summary>
        private static void Somar(Dictionary<string, int> d, string k) { int v; d.TryGetValue(k, out v); d[k] = v + 1; }

        /// <summary>
        /// Port 0 stands for traffic that was not UDP or could not be read.
        /// </summary>
        private static string NomePorta(int p)
        {
            switch (p)
            {
                case 137: return "NetBIOS (137)";
                case 5353: return "mDNS (5353)";
                case 1900: return "SSDP/UPnP (1900)";
                case 5355: return "LLMNR (5355)";
                case 67: case 68: return "DHCP";
                case 0: return "outro protocolo";
                default: return "UDP " + p;
            }
        }
    }
}
