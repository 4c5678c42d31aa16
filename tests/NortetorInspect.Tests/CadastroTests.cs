using System;
using System.IO;
using System.Linq;
using System.Net;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // --cadastrar: by address and key, by the key stamped in the downloaded package, and refusals
    public class CadastroTests
    {
        static string ConfigMaquina { get { return Path.Combine(Pastas.RaizMaquina, "config-servico.ini"); } }

        internal static void ComConfigMaquina(Action acao)
        {
            string antes = File.Exists(ConfigMaquina) ? File.ReadAllText(ConfigMaquina) : null;
            try { acao(); }
            finally
            {
                ServicoAgente.Remover();
                if (antes == null) File.Delete(ConfigMaquina); else File.WriteAllText(ConfigMaquina, antes);
            }
        }

        [Fact]
        public void CadastrarInstalaOAgenteComOTokenDoServidor()
        {
            using (var ia = new ServidorIA("--chave CHAVE-1"))
                ComConfigMaquina(() =>
                {
                    string saida;
                    Assert.Equal(0, Util.Processo(Util.Exe, "--cadastrar " + ia.Url + " CHAVE-1 --nome PC-TESTE", out saida));
                    Assert.Contains("\"PC-TESTE\": instalado e ligado (" + ia.Url + ")", saida);
                    Assert.Contains("\"nome\": \"PC-TESTE\"", ia.Get("/agentes"));
                    string token = Pastas.ConfigMaquina("NortetorToken", "");
                    Assert.Equal(32, token.Length);
                    Assert.Equal(ia.Url, Pastas.ConfigMaquina("NortetorUrl", ""));
                    Assert.Equal("Conectado ao NORTETOR IA (NORTETOR IA (stand-in)).", EnvioNortetor.Testar(ia.Url, token));
                    Assert.True(Agente.ServicoRodando);
                });
        }

        [Fact]
        public void ChaveErradaESemChave()
        {
            using (var ia = new ServidorIA("--chave CHAVE-1"))
            {
                string saida;
                Assert.Equal(3, Util.Processo(Util.Exe, "--cadastrar " + ia.Url + " OUTRA --nome PC-X", out saida));
                Assert.Equal("\"PC-X\": cadastro recusado - Chave de instalação inválida.", saida.Trim());
                Assert.Equal("[]", ia.Get("/agentes"));
                Assert.Equal(2, Util.Processo(Util.Exe, "--cadastrar --nome PC-X", out saida));
                Assert.StartsWith("Sem chave de instalação", saida.Trim());
            }
        }

        [Fact]
        public void PacoteComChaveSeCadastraEInstalaSemAChave()
        {
            using (var ia = new ServidorIA("--chave CHAVE-1 --agente-exe \"" + Util.Exe + "\""))
                ComConfigMaquina(() =>
                {
                    string pasta = Util.Temp(), pacote = Path.Combine(pasta, "NORTETOR Inspect Agente.exe");
                    using (var w = new WebClient()) w.DownloadFile(ia.Url + "/downloads/agente", pacote);
                    Assert.True(new FileInfo(pacote).Length > new FileInfo(Util.Exe).Length);
                    string saida;
                    Assert.Equal(0, Util.Processo(pacote, "--cadastrar --nome PC-PACOTE", out saida, pasta));
                    Assert.Contains("\"nome\": \"PC-PACOTE\"", ia.Get("/agentes"));
                    // o agente instalado é o programa sem o carimbo
                    Assert.Equal(File.ReadAllBytes(Util.Exe), File.ReadAllBytes(Path.Combine(pasta, "NORTETOR Inspect", "Nortetor Inspect.exe")));
                    // e sem carimbo não há chave
                    Assert.Equal(2, Util.Processo(Path.Combine(pasta, "NORTETOR Inspect", "Nortetor Inspect.exe"), "--cadastrar", out saida, pasta));
                });
        }
    }
}
