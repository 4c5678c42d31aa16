using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // --analisar and --relatorio through the program's entry point
    public class ProgramaTests
    {
        internal static string Csv(DateTime t0, params string[] estados)
        {
            var sb = new StringBuilder(Amostra.Cabecalho + "\n");
            for (int i = 0; i < estados.Length; i++)
            {
                var a = new Amostra { Quando = t0.AddSeconds(2 * i), Estado = estados[i], IP = "192.168.0.10", Gateway = "192.168.0.1", PingGw = 1, DnsOk = true, DnsResposta = "OK" };
                if (estados[i] != "SEM_INTERNET") { a.Ping1111 = 20; a.Ping8888 = 22; }
                if (estados[i] == "OK") { a.Tcp1111 = 30; a.Tcp8888 = 31; }
                sb.AppendLine(a.Csv());
            }
            return sb.ToString();
        }

        [Fact]
        public void AnalisarEscreveODiagnosticoAoLadoDoCsvOuNaSaida()
        {
            string d = Util.Temp();
            string csv = Path.Combine(d, "amostras.csv");
            File.WriteAllText(csv, Csv(new DateTime(2026, 3, 2, 10, 0, 0), "OK", "OK", "SEM_INTERNET", "SEM_INTERNET", "SEM_INTERNET", "OK",
                "TCP_LENTO", "TCP_LENTO", "OK", "OK", "OK", "OK"), Encoding.UTF8);
            string saida;
            Assert.Equal(0, Util.Rodar(out saida, "--analisar", csv));
            string t = File.ReadAllText(Path.Combine(d, "diagnostico.txt"));
            Assert.Contains("QUEDAS DE INTERNET: 1 período(s)", t);
            Assert.Contains("02/03 10:00:04 a 10:00:08", t);
            Assert.Contains("CONEXÕES NOVAS FALHANDO em 16,7%", t);
            Assert.Contains("12 amostras", t);

            string outro = Path.Combine(d, "outro.txt");
            Assert.Equal(0, Util.Rodar(out saida, "--analisar", csv, "--saida", outro));
            Assert.Equal(t, File.ReadAllText(outro));
        }

        [Fact]
        public void RelatorioDaPastaSalva()
        {
            string d = Util.Temp();
            File.WriteAllText(Path.Combine(d, "amostras.csv"), Csv(new DateTime(2026, 3, 2, 10, 0, 0), "OK", "OK", "TCP_LENTO", "OK"), Encoding.UTF8);
            var e = new EstadoRede { Interface = "Ethernet", IP = "192.168.0.10", Prefixo = 24, Gateway = "192.168.0.1", VelocidadeMbps = 1000 };
            e.Dns.Add("192.168.0.1");
            File.WriteAllText(Path.Combine(d, "rede.txt"), Diagnosticos.TextoRede(e, new List<string> { "192.168.0.1", "100.64.3.1" }, false), Encoding.UTF8);
            File.WriteAllLines(Path.Combine(d, "eventos.txt"), new[] { "01/03 08:00:00  evento 6008  O desligamento anterior foi inesperado." });
            Monitor.SalvarVarredura(d, new List<Dispositivo> { new Dispositivo { IP = "192.168.0.1", MAC = "B8-27-EB-00-00-01", Fabricante = "Raspberry Pi", Nome = "pi <casa>", Obs = "roteador (gateway)" } });

            string saida;
            Assert.Equal(0, Util.Rodar(out saida, "--relatorio", d, "--local", "Salão & telhado"));
            string h = File.ReadAllText(Path.Combine(d, "relatorio.html"));
            Assert.Contains("<h1>Sal&#227;o &amp; telhado</h1>", h);
            Assert.Contains("pi &lt;casa&gt;", h);
            Assert.Contains("usa CGNAT (IP 100.64.x do provedor)", h);
            Assert.Contains("falta de energia neste PC", h);
            Assert.Contains("<svg", h);
        }
    }
}
