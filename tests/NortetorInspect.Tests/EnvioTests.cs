using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // Sending results: NORTETOR IA (--nortetor, --enviar, --configurar-agente) and e-mail (--email)
    public class EnvioTests
    {
        // a result folder as the monitor leaves it
        internal static string Resultado(string pasta)
        {
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "amostras.csv"), ProgramaTests.Csv(new DateTime(2026, 3, 2, 10, 0, 0), "OK", "TCP_LENTO", "OK"), Encoding.UTF8);
            ResultadoSalvo r = ResultadoSalvo.Ler(pasta);
            Historico.SalvarResumo(pasta, r.Analisar(), "Loja \"A\"");
            File.WriteAllText(Path.Combine(pasta, "diagnostico.txt"), r.Analisar().Texto, Encoding.UTF8);
            return pasta;
        }

        [Fact]
        public void NortetorTestaOTokenAntesDeSalvar()
        {
            using (var ia = new ServidorIA())
            {
                Util.Config();
                string saida;
                Assert.Equal(1, Util.Processo(Util.Exe, "--nortetor " + ia.Url + " errado", out saida));
                Assert.Equal("Não configurado: Token inválido ou revogado.", saida.Trim());
                Assert.Equal("", Pastas.Config("NortetorUrl", ""));
                Assert.Equal(0, Util.Processo(Util.Exe, "--nortetor " + ia.Url + "/ " + ia.Token, out saida));
                Assert.Equal("Conectado ao NORTETOR IA (NORTETOR IA (stand-in)). Configuração salva.", saida.Trim());
                Assert.Equal(ia.Url, EnvioNortetor.Url);
                Assert.Equal(ia.Token, EnvioNortetor.Token);
            }
        }

        [Fact]
        public void EnviarUmaPastaEDepoisAsPendentes()
        {
            using (var ia = new ServidorIA())
            {
                Util.Config("NortetorUrl=" + ia.Url, "NortetorToken=" + ia.Token);
                foreach (string p in Directory.GetDirectories(Pastas.Raiz)) Directory.Delete(p, true);
                string um = Resultado(Path.Combine(Util.Temp(), "20260302-100000"));
                string saida;
                Assert.Equal(0, Util.Processo(Util.Exe, "--enviar \"" + um + "\"", out saida));
                Assert.Equal("Enviado: " + um, saida.Trim());
                Assert.True(File.Exists(Path.Combine(um, "enviado.txt")));
                string recebido = File.ReadAllText(Path.Combine(ia.Pasta, "resultados", Environment.MachineName + "-20260302-100000.json"));
                Assert.Equal("Loja \"A\"", EnvioNortetor.Campo(recebido, "local"));
                Assert.StartsWith("66.666", EnvioNortetor.Campo(recebido, "PctOk"));
                Assert.StartsWith("DIAGNÓSTICO DA REDE", EnvioNortetor.Campo(recebido, "diagnostico"));

                // pendentes: só as pastas com resumo.ini e sem enviado.txt
                Resultado(Path.Combine(Pastas.Raiz, "p1"));
                File.WriteAllText(Path.Combine(Resultado(Path.Combine(Pastas.Raiz, "p2")), "enviado.txt"), "");
                Directory.CreateDirectory(Path.Combine(Pastas.Raiz, "p3"));
                Assert.Equal("1 resultado(s) pendente(s) enviado(s) para o NORTETOR IA.", EnvioNortetor.EnviarPendentes());
                Assert.Equal(2, Directory.GetFiles(Path.Combine(ia.Pasta, "resultados")).Length);
                Assert.Equal(0, Util.Processo(Util.Exe, "--enviar", out saida));
                Assert.Equal("Nada pendente.", saida.Trim());
            }
            Resultado(Path.Combine(Pastas.Raiz, "p4"));
            string s;
            Assert.Equal(1, Util.Processo(Util.Exe, "--enviar", out s));
            Assert.StartsWith("Falhou: ", s.Trim());
            Assert.False(File.Exists(Path.Combine(Pastas.Raiz, "p4", "enviado.txt")));
        }

        [Fact]
        public void ConfigurarAgenteGravaNaMaquina()
        {
            string saida, arq = Path.Combine(Pastas.RaizMaquina, "config-servico.ini");
            string antes = File.Exists(arq) ? File.ReadAllText(arq) : null;
            var avisos = Util.FecharDialogos(() => Assert.Equal(0, Util.Rodar(out saida, "--configurar-agente", "http://127.0.0.1:9/", "tok-maquina")));
            try
            {
                Assert.Equal("NORTETOR Inspect Agente\nOK", Assert.Single(avisos));
                Assert.Equal("http://127.0.0.1:9", Pastas.ConfigMaquina("NortetorUrl", ""));
                Assert.Equal("tok-maquina", EnvioNortetor.Token);
            }
            finally
            {
                EnvioNortetor.ModoServico = false;
                if (antes == null) File.Delete(arq); else File.WriteAllText(arq, antes);
            }
        }

        [Fact]
        public void CampoDeUmaRespostaJson()
        {
            string r = "{\"versao\": \"1.9.2\", \"n\": 15, \"x\": null, \"tela\": true, \"texto\": \"a\\\"b\\\\c\\n\\u00e9\"}";
            Assert.Equal("1.9.2", EnvioNortetor.Campo(r, "versao"));
            Assert.Equal("15", EnvioNortetor.Campo(r, "n"));
            Assert.Equal("true", EnvioNortetor.Campo(r, "tela"));
            Assert.Equal("a\"b\\c\né", EnvioNortetor.Campo(r, "texto"));
            Assert.Null(EnvioNortetor.Campo(r, "x"));
            Assert.Null(EnvioNortetor.Campo(r, "sha256"));
            Assert.Null(EnvioNortetor.Campo(null, "versao"));
        }

        [Fact]
        public void EmailComORelatorioAnexo()
        {
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            string mensagem = null;
            var t = new Thread(() =>
            {
                using (var c = smtp.AcceptTcpClient())
                using (var s = c.GetStream())
                {
                    var r = new StreamReader(s, Encoding.ASCII);
                    var w = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    w.WriteLine("220 teste");
                    var dados = new StringBuilder();
                    for (string l; (l = r.ReadLine()) != null;)
                    {
                        if (l.StartsWith("DATA")) { w.WriteLine("354 go"); for (string d; (d = r.ReadLine()) != "."; ) dados.AppendLine(d); mensagem = dados.ToString(); w.WriteLine("250 ok"); }
                        else if (l.StartsWith("QUIT")) { w.WriteLine("221 tchau"); break; }
                        else w.WriteLine("250 ok");
                    }
                }
            });
            t.Start();
            string pasta = Resultado(Path.Combine(Util.Temp(), "20260302-100000"));
            string saida;
            Util.Config("EmailServidor=127.0.0.1", "EmailPorta=" + ((IPEndPoint)smtp.LocalEndpoint).Port, "EmailPara=tecnico@exemplo.com");
            Assert.Equal(0, Util.Processo(Util.Exe, "--email \"" + pasta + "\"", out saida));
            t.Join(10000);
            smtp.Stop();
            Assert.Equal("E-mail enviado para tecnico@exemplo.com.", saida.Trim());
            Assert.Contains("relatorio.html", mensagem);
            Assert.Contains("To: tecnico@exemplo.com", mensagem);
            Assert.True(File.Exists(Path.Combine(pasta, "relatorio.html")));
        }

        [Fact]
        public void EmailSemConfiguracaoFalha()
        {
            Util.Config("EmailPara=tecnico@exemplo.com");
            string saida;
            Assert.Equal(1, Util.Processo(Util.Exe, "--email \"" + Util.Temp() + "\"", out saida));
            Assert.Equal("Falhou: e-mail não configurado (EmailServidor e EmailPara no config.ini).", saida.Trim());
        }
    }
}
