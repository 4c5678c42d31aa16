/*
 * The agent that stays on a computer for NORTETOR IA. Rodar is its loop, run on the tray's worker
 * thread and by the service: every round it reports to the server (this computer, its version,
 * what it is doing), carries out what the reply asks (a monitoring test of N minutes, the live
 * screen on or off) and lets AutoAtualizar look for a new version. Desligar turns off every agent
 * on the computer through a stamp file under Pastas.RaizMaquina that each loop watches, so it
 * works across processes. Tela captures and sends the screen while the server asks for it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DiagRede
{
    public static class Agente
    {
        public static volatile bool Conectado;
        public static DateTime UltimoOk = DateTime.MinValue;
        public static volatile string Atividade = "Parado";
        public static bool ServicoInstalado { get { return ServicoAgente.Consultar() != null; } }
        public static bool ServicoRodando { get { return (ServicoAgente.Consultar() ?? "").Contains("RUNNING"); } }

        static volatile bool parar;
        static string ultimoEstado;
        static Monitor teste;
        static string ArquivoDesligar { get { return Path.Combine(Pastas.RaizMaquina, "desligar-agente.txt"); } }

        public static void Rodar()
        {
            DateTime inicio = DateTime.Now;
            parar = false;
            Log("Agente ligado" + (EnvioNortetor.ModoServico ? " (serviço)." : " (bandeja)."));
            while (!parar && !(File.Exists(ArquivoDesligar) && File.GetLastWriteTime(ArquivoDesligar) >= inicio))
            {
                Passo();
                if (Conectado) AutoAtualizar.Passo();
                for (int i = 0; i < 6 && !parar; i++) Thread.Sleep(500);
            }
            Tela.Pedir(false);
            Conectado = false;
            Log("Agente desligado.");
        }

        // Fim do laço deste processo (parada do serviço)
        internal static void Parar() { parar = true; }

        static void Passo()
        {
            if (!EnvioNortetor.Configurado) { Conectado = false; return; }
            string corpo = "{\"computador\":" + EnvioNortetor.Json(Environment.MachineName) + ",\"versao\":\"" + Instalador.Versao + "\",\"atividade\":"
                + EnvioNortetor.Json(Atividade) + ",\"tela\":" + (Tela.Transmitindo ? "true" : "false")
                + ",\"servico\":" + (EnvioNortetor.ModoServico ? "true" : "false") + "}";
            string txt, falha = null;
            try
            {
                int sc = EnvioNortetor.Requisicao("POST", EnvioNortetor.Url + "/api/inspect/agente/status", EnvioNortetor.Token, corpo, 15000, out txt);
                if (sc != 200) falha = "Servidor recusou o contato: " + (EnvioNortetor.Campo(txt, "erro") ?? sc.ToString());
            }
            catch (Exception ex) { txt = null; falha = "Sem conexão com o NORTETOR IA: " + ex.Message; }
            // no log, só as mudanças de estado
            string estado = falha ?? "Conectado ao NORTETOR IA (" + EnvioNortetor.Url + ").";
            if (estado != ultimoEstado) Log(estado);
            ultimoEstado = estado;
            Conectado = falha == null;
            if (falha != null) return;
            UltimoOk = DateTime.Now;

            int min;
            if (int.TryParse(EnvioNortetor.Campo(txt, "monitorar"), out min) && min > 0) Testar(min);
            // A tela é da sessão do usuário: o serviço (sessão 0) não tem tela para mostrar.
            string tela = EnvioNortetor.Campo(txt, "tela");
            if (tela != null && !EnvioNortetor.ModoServico) Tela.Pedir(tela == "true");
        }

        static void Testar(int minutos)
        {
            if (teste != null && teste.Rodando) { Log("Pedido de teste ignorado: já há um teste rodando."); return; }
            var m = new Monitor();
            m.Minutos = minutos;
            m.Pasta = Pastas.NovoResultado();
            m.Local = Pastas.Config("Local", "");
            m.Terminou += delegate { Atividade = "Parado"; Log("Teste terminado: " + m.Pasta); };
            Atividade = "Teste de " + minutos + " min (até " + DateTime.Now.AddMinutes(minutos).ToString("HH:mm") + ")";
            Log("Teste de " + minutos + " min pedido pelo NORTETOR IA.");
            teste = m;
            m.Iniciar();
        }

        public static void Desligar()
        {
            parar = true;
            try
            {
                Directory.CreateDirectory(Pastas.RaizMaquina);
                File.WriteAllText(ArquivoDesligar, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch { }
        }

        static readonly object trava = new object();
        public static void Log(string texto)
        {
            try
            {
                lock (trava)
                {
                    Directory.CreateDirectory(Pastas.RaizMaquina);
                    File.AppendAllText(Path.Combine(Pastas.RaizMaquina, "agente.log"),
                        DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  " + texto + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    public static class Tela
    {
        static volatile bool pedido;
        public static bool Transmitindo { get { return pedido; } }

        internal static void Pedir(bool ligar)
        {
            if (ligar == pedido) return;
            pedido = ligar;
            Agente.Log(ligar ? "Tela ao vivo: transmitindo." : "Tela ao vivo: parada.");
            if (ligar) new Thread(Transmitir) { IsBackground = true }.Start();
        }

        static void Transmitir()
        {
            while (pedido)
            {
                DateTime t0 = DateTime.Now;
                try
                {
                    string txt;
                    EnvioNortetor.Requisicao("POST", EnvioNortetor.Url + "/api/inspect/agente/tela", EnvioNortetor.Token,
                        "{\"computador\":" + EnvioNortetor.Json(Environment.MachineName) + ",\"jpeg\":\"" + Convert.ToBase64String(Capturar()) + "\"}", 10000, out txt);
                }
                catch (Exception ex) { Agente.Log("Tela ao vivo: " + ex.Message); Thread.Sleep(3000); }
                int espera = 1000 - (int)(DateTime.Now - t0).TotalMilliseconds;
                if (espera > 0) Thread.Sleep(espera);
            }
        }

        static byte[] Capturar()
        {
            Rectangle r = Screen.PrimaryScreen.Bounds;
            using (var bmp = new Bitmap(r.Width, r.Height))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
