using System;
using System.IO;
using System.Linq;
using System.Threading;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // --monitorar, the scan, Monitor's sample classification and the schedule, inside the test network
    public class MonitorTests
    {
        static string Roteador { get { return Environment.GetEnvironmentVariable("REDE_ROTEADOR"); } }

        [Fact]
        public void MonitorarEscreveOsArquivosDoTeste()
        {
            Util.Config("Local=Sala 1");
            string d = Path.Combine(Util.Temp(), "r");
            string saida;
            Assert.Equal(0, Util.Rodar(out saida, "--monitorar", "--minutos", "1", "--pasta", d, "--sem-varredura"));
            foreach (string f in new[] { "amostras.csv", "rede.txt", "eventos.txt", "diagnostico.txt", "relatorio.html", "resumo.ini" })
                Assert.True(File.Exists(Path.Combine(d, f)), f);
            var am = Amostra.LerCsv(Path.Combine(d, "amostras.csv"));
            Assert.InRange(am.Count, 20, 31);
            Assert.All(am, a => Assert.Equal("OK", a.Estado));
            Assert.Contains("Gateway: " + Roteador, File.ReadAllText(Path.Combine(d, "rede.txt")));
            Assert.Contains("Local=Sala 1", File.ReadAllLines(Path.Combine(d, "resumo.ini")));
            Assert.Contains("não foi possível ler o log de eventos", File.ReadAllText(Path.Combine(d, "eventos.txt")));
            Assert.NotNull(am[0].GatewayMac);
        }

        [Fact]
        public void VarreduraAchaORoteadorEEsteComputador()
        {
            EstadoRede e = Rede.Estado();
            var lista = Varredura.Executar(e, null, CancellationToken.None);
            var r = lista.Single(x => x.IP == Roteador);
            Assert.Equal("roteador (gateway)", r.Obs);
            Assert.Matches("^[0-9A-F]{2}(-[0-9A-F]{2}){5}$", r.MAC);
            Assert.Equal("roteador.teste", r.Nome);
            Assert.Equal("este computador", lista.Single(x => x.IP == e.IP).Obs);
        }

        static Amostra UmaAmostra(string alvo)
        {
            Util.Config("AlvoInternet1=" + alvo, "AlvoInternet2=" + alvo);
            var m = new DiagRede.Monitor { Minutos = 1, FazerVarredura = false, Pasta = Util.Temp() };
            Amostra primeira = null;
            var fim = new ManualResetEvent(false);
            m.NovaAmostra += a => { if (primeira == null) primeira = a; m.Parar(); };
            m.Terminou += () => fim.Set();
            m.Iniciar();
            Assert.True(fim.WaitOne(60000));
            return primeira;
        }

        [Fact]
        public void ClassificaOkSemInternetETcpLento()
        {
            Assert.Equal("OK", UmaAmostra(Environment.GetEnvironmentVariable("REDE_ALVO1")).Estado);
            // endereço sem rota no roteador: nenhum ping responde
            var sem = UmaAmostra("10.199.79.1");
            Assert.Equal("SEM_INTERNET", sem.Estado);
            Assert.NotNull(sem.PingGw);
            // este mesmo computador: responde ping, mas não tem a porta 443
            var lento = UmaAmostra(Rede.Estado().IP);
            Assert.Equal("TCP_LENTO", lento.Estado);
            Assert.Null(lento.Tcp1111);
        }

        [Fact]
        public void ClassificaSemDnsComOServidorMudo()
        {
            string original = File.ReadAllText("/etc/resolv.conf");
            try
            {
                File.WriteAllText("/etc/resolv.conf", "nameserver " + Rede.Estado().IP + "\n");
                var a = UmaAmostra(Environment.GetEnvironmentVariable("REDE_ALVO1"));
                Assert.Equal("SEM_DNS", a.Estado);
                Assert.False(a.DnsOk);
            }
            finally { File.WriteAllText("/etc/resolv.conf", original); }
        }

        [Fact]
        public void AgendadorCriaDescreveERemove()
        {
            Assert.Equal("Nenhum teste automático agendado.", Agendador.Descricao());
            Agendador.Criar(new[] { "MON", "FRI" }, "08:30", 90);
            Assert.StartsWith("Agendado: seg, sex às 08:30, por 1 h 30 min.", Agendador.Descricao());
            Assert.Equal("Dia ou hora inválidos.", Assert.Throws<ArgumentException>(() => Agendador.Criar(new[] { "MON" }, "25h", 60)).Message);
            Assert.Contains("Invalid starttime", Assert.Throws<Exception>(() => Agendador.Criar(new[] { "MON" }, "25:00", 60)).Message);
            Agendador.Remover();
            Assert.Equal("Nenhum teste automático agendado.", Agendador.Descricao());
        }
    }
}
