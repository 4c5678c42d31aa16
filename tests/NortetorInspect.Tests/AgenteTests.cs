using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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

        // The agent as the installer leaves it: --cadastrar, run from folder f, copies the exe into
        // f/NORTETOR Inspect and the sc.exe stand-in runs its service in f, beside f/config.ini
        static void ComAgenteInstalado(ServidorIA ia, Action<string> acao)
        {
            string f = Util.Temp(), saida;
            Util.ConfigEm(f);
            CadastroTests.ComConfigMaquina(() =>
            {
                Assert.Equal(0, Util.Processo(Util.Exe, "--cadastrar " + ia.Url + " CHAVE-1 --nome PC-AGENTE", out saida, f));
                acao(f);
            });
        }

        [Fact]
        public void TestePedidoPeloServidorChegaAoServidor()
        {
            using (var ia = new ServidorIA("--chave CHAVE-1"))
            {
                ia.Post("/comando", "{\"monitorar\": 1}");
                ComAgenteInstalado(ia, f =>
                {
                    string status = Path.Combine(ia.Pasta, "status", Environment.MachineName + ".json");
                    Assert.True(ServidorIA.Esperar(() => File.Exists(status) && EnvioNortetor.Campo(File.ReadAllText(status), "atividade").StartsWith("Teste de 1 min"), 30));
                    string res = Path.Combine(ia.Pasta, "resultados");
                    Assert.True(ServidorIA.Esperar(() => Directory.Exists(res) && Directory.GetFiles(res).Length == 1, 150));
                    string r = File.ReadAllText(Directory.GetFiles(res)[0]);
                    Assert.StartsWith("DIAGNÓSTICO DA REDE", EnvioNortetor.Campo(r, "diagnostico"));
                    Assert.True(int.Parse(EnvioNortetor.Campo(r, "Amostras")) > 0, r);
                });
            }
        }

        // --iniciar-agente: the service's agent, and the tray that it opens when the agent is installed
        static void IniciarAgente()
        {
            long n = TamanhoLog();
            string saida;
            Assert.Equal(0, Util.Rodar(out saida, "--iniciar-agente"));
            Assert.True(ServidorIA.Esperar(() => LogDesde(n).Contains("Agente ligado (serviço).")
                && (!File.Exists(Instalador.ExeAgente) || LogDesde(n).Contains("Agente ligado (bandeja).")), 20), LogDesde(n));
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
                IniciarAgente();
                Assert.True(Agente.ServicoRodando);
                // --agente-desligar desliga também o agente do serviço, e o serviço para
                Assert.Equal(0, Util.Rodar(out saida, "--agente-desligar"));
                Assert.True(ServidorIA.Esperar(() => !Agente.ServicoRodando, 10));
                IniciarAgente();
                Agente.Desligar();
                Util.FecharDialogos(() => Assert.Equal(0, Util.Rodar(out saida, "--remover-agente")));
                Assert.False(Agente.ServicoInstalado);
            }
            finally { ServicoAgente.Remover(); }
        }

        // The installed service finds 1.9.2 at the stand-in, checks its sha256 and runs
        // --atualizar-agente; once it has the file, the stand-in stops, so the new agent doesn't
        // ask again. After the update the service runs the exe in the same folder as before.
        static string Atualizar(string extra)
        {
            string novo = Path.Combine(Util.Temp(), "Nortetor Inspect 1.9.2.exe");
            File.Copy(Util.Exe, novo);
            long n = TamanhoLog();
            using (var ia = new ServidorIA("--chave CHAVE-1 --arquivo \"" + novo + "\" --versao 1.9.2 " + extra))
                ComAgenteInstalado(ia, f =>
                {
                    Assert.True(ServidorIA.Esperar(() => LogDesde(n).Contains("conferido") || LogDesde(n).Contains("CANCELADA"), 60), LogDesde(n));
                    ia.Dispose();
                    if (LogDesde(n).Contains("CANCELADA")) return;
                    Assert.True(ServidorIA.Esperar(() => LogDesde(n).Contains("reinstalado")
                        && Regex.Matches(LogDesde(n), @"Agente ligado \(serviço\)").Count == 2, 60), LogDesde(n));
                    string servico = Regex.Match(File.ReadAllText(Environment.GetEnvironmentVariable("SC_ARQUIVO")), "\"binPath\": \\[\\s*\"([^\"]*)\"").Groups[1].Value;
                    Assert.Equal(Path.Combine(f, "NORTETOR Inspect", "Nortetor Inspect.exe"), servico);
                });
            return LogDesde(n);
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
