using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // The agent: the tray (--agente) with the stand-in's commands, --agente-desligar, the service
    // through the sc.exe stand-in, and the self-update
    public class AgenteTests
    {
        static string Log { get { return Path.Combine(Pastas.RaizMaquina, "agente.log"); } }
        static long TamanhoLog() { return File.Exists(Log) ? new FileInfo(Log).Length : 0; }
        static string LogDesde(long n)
        {
            if (!File.Exists(Log)) return "";
            using (var f = File.OpenRead(Log)) { f.Seek(n, SeekOrigin.Begin); return new StreamReader(f).ReadToEnd(); }
        }

        static Process Bandeja()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Util.Exe + "\" --agente") { UseShellExecute = false };
            return Process.Start(psi);
        }

        static void Desligar(Process p)
        {
            string saida;
            Assert.Equal(0, Util.Processo(Util.Exe, "--agente-desligar", out saida));
            Assert.True(p.WaitForExit(15000), "o agente não fechou");
        }

        [Fact]
        public void BandejaTransmiteATelaEDesligaPorComando()
        {
            using (var ia = new ServidorIA())
            {
                Util.Config("NortetorUrl=" + ia.Url, "NortetorToken=" + ia.Token);
                var p = Bandeja();
                try
                {
                    string status = Path.Combine(ia.Pasta, "status", Environment.MachineName + ".json");
                    Assert.True(ServidorIA.Esperar(() => File.Exists(status), 30));
                    Assert.Equal("Parado", EnvioNortetor.Campo(File.ReadAllText(status), "atividade"));
                    ia.Post("/comando", "{\"tela\": true}");
                    string tela = Path.Combine(ia.Pasta, "tela");
                    Assert.True(ServidorIA.Esperar(() => Directory.Exists(tela) && Directory.GetFiles(tela).Length >= 2, 30));
                    byte[] jpeg = File.ReadAllBytes(Directory.GetFiles(tela)[0]);
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                    Assert.True(ServidorIA.Esperar(() => EnvioNortetor.Campo(File.ReadAllText(status), "tela") == "true", 15));
                }
                finally { Desligar(p); }
            }
        }

        [Fact]
        public void TestePedidoPeloServidorChegaAoServidor()
        {
            using (var ia = new ServidorIA())
            {
                Util.Config("NortetorUrl=" + ia.Url, "NortetorToken=" + ia.Token);
                foreach (string d in Directory.GetDirectories(Pastas.Raiz)) Directory.Delete(d, true);
                ia.Post("/comando", "{\"monitorar\": 1}");
                var p = Bandeja();
                try
                {
                    string status = Path.Combine(ia.Pasta, "status", Environment.MachineName + ".json");
                    Assert.True(ServidorIA.Esperar(() => File.Exists(status) && EnvioNortetor.Campo(File.ReadAllText(status), "atividade").StartsWith("Teste de 1 min"), 30));
                    string res = Path.Combine(ia.Pasta, "resultados");
                    Assert.True(ServidorIA.Esperar(() => Directory.Exists(res) && Directory.GetFiles(res).Length == 1, 150));
                    Assert.StartsWith("DIAGNÓSTICO DA REDE", EnvioNortetor.Campo(File.ReadAllText(Directory.GetFiles(res)[0]), "diagnostico"));
                }
                finally { Desligar(p); }
            }
        }

        [Fact]
        public void ServicoIniciaParaERemove()
        {
            Assert.True(ServicoAgente.Instalar(Util.Exe), ServicoAgente.UltimoErro);
            try
            {
                Assert.True(Agente.ServicoInstalado);
                Assert.True(Agente.ServicoRodando);
                Assert.False(ServicoAgente.Instalar(Util.Exe));
                Assert.Contains("1073", ServicoAgente.UltimoErro);
                string saida;
                Assert.Equal(0, Util.Rodar(out saida, "--parar-agente"));
                Assert.False(Agente.ServicoRodando);
                Assert.Equal(0, Util.Rodar(out saida, "--iniciar-agente"));
                Assert.True(Agente.ServicoRodando);
                Agente.Desligar(); // a bandeja que --iniciar-agente abre, se o agente já estiver instalado
                Util.FecharDialogos(() => Assert.Equal(0, Util.Rodar(out saida, "--remover-agente")));
                Assert.False(Agente.ServicoInstalado);
            }
            finally { ServicoAgente.Remover(); }
        }

        static string Atualizar(string extra)
        {
            string novo = Path.Combine(Util.Temp(), "Nortetor Inspect 1.9.2.exe");
            File.Copy(Util.Exe, novo);
            using (var ia = new ServidorIA("--arquivo \"" + novo + "\" --versao 1.9.2 " + extra))
            {
                Util.Config("NortetorUrl=" + ia.Url, "NortetorToken=" + ia.Token);
                long n = TamanhoLog();
                var p = Bandeja();
                try { Assert.True(ServidorIA.Esperar(() => LogDesde(n).Contains("Autoatualização") && (LogDesde(n).Contains("CANCELADA") || LogDesde(n).Contains("reinstalado")), 60), LogDesde(n)); }
                finally { Desligar(p); ServicoAgente.Remover(); }
                return LogDesde(n);
            }
        }

        [Fact]
        public void AutoatualizacaoConfereOSha256EReinstala()
        {
            string log = Atualizar("");
            Assert.Contains("Autoatualização: versão 1.9.2 disponível (tenho 1.9.1). Baixando...", log);
            Assert.Contains("Autoatualização: reinstalado na versão 1.9.1", log);
            Assert.Contains("Autoatualização CANCELADA", Atualizar("--sha256 " + new string('0', 64)));
        }
    }
}
