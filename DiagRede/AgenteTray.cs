/*
 * Keeps the agent running in the background with an icon in the notification area. The constructor
 * builds a hidden form that owns a window handle, then the icon with its context menu, then a
 * background thread that runs Agente.Rodar. Menu actions either open the status panel or start the
 * same executable again with a command-line switch to configure, stop or remove the agent.
 * Encerrar then disposes the icon, the panel and the hidden form and ends the message loop. The
 * panel reuses one instance, refreshes from agent, service and screen state every second, and
 * hides instead of closing when the user closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DiagRede
{
    /// <summary>
    /// Presença na bandeja (ícone na área de notificação, junto do relógio), no estilo do AnyDesk/TeamViewer:
    /// o agente segue no ar numa thread própria, dá pra clicar pra abrir o painel e sair por aqui.
    /// </summary>
    public class AgenteTray : ApplicationContext
    {
        readonly NotifyIcon icone;
        readonly Form vida;            // janela escondida só pra manter o loop de mensagens vivo
        /// <summary>
        /// Created on first use by AbrirPainel and rebuilt only after it has been disposed.
        /// </summary>
        AgentePainel painel;
        /// <summary>
        /// Marked as a background thread, so it does not keep the process alive after the
        /// foreground threads end.
        /// </summary>
        Thread worker;

        public AgenteTray()
        {
            // The hidden form is kept off the taskbar, sized 1x1 and placed at -4000,-4000, so the
            // user never sees it while it still has a window handle.
            vida = new Form();
            vida.ShowInTaskbar = false;
            vida.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            vida.StartPosition = FormStartPosition.Manual;
            vida.Location = new Point(-4000, -4000);
            vida.Size = new Size(1, 1);
            // Without a handle, BeginInvoke from the worker thread would throw, and the
            // surrounding catch would swallow that, so the tray would never close when the agent
            // stops.
            _ = vida.Handle; // cria a janela já, para o BeginInvoke do fim

            icone = new NotifyIcon();
            icone.Icon = IconeNortetor();
            icone.Text = "NORTETOR Inspect Agente";
            icone.Visible = true;
            // A double-click and the first menu item both go through AbrirPainel.
            icone.DoubleClick += (s, e) => AbrirPainel();
            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir painel", null, (s, e) => AbrirPainel());
            menu.Items.Add("Configurar servidor e token...", null, (s, e) => Configurar());
            menu.Items.Add(new ToolStripSeparator());
            // Hiding calls Encerrar directly and starts no process, unlike Parar and Remover.
            menu.Items.Add("Ocultar ícone (pausa a tela desta sessão)", null, (s, e) => Encerrar());
            menu.Items.Add("Parar o agente (desliga o serviço)", null, (s, e) => Parar());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Remover o agente deste PC...", null, (s, e) => Remover());
            icone.ContextMenuStrip = menu;

            // Any exception from Rodar is swallowed, so a crash and a normal return both lead to
            // the tray closing.
            worker = new Thread(() =>
            {
                try { Agente.Rodar(); } catch { }
                // quando Rodar() retorna, encerra a bandeja
                try { if (!vida.IsDisposed) vida.BeginInvoke((Action)Encerrar); } catch { }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        void AbrirPainel()
        {
            // Closing with the X only hides the panel, so the same instance is normally shown
            // again; a new one is built only once it is null or disposed.
            if (painel == null || painel.IsDisposed) painel = new AgentePainel();
            painel.Show();
            // Restores a minimized panel before bringing it to the front.
            painel.WindowState = FormWindowState.Normal;
            painel.Activate();
        }

        void Configurar()
        {
            // o mesmo exe, no modo de configuração: troca o servidor/token desta máquina
            try { Process.Start(Application.ExecutablePath, "--configurar-agente"); } catch { }
        }

        void Parar()
        {
            // Only a Yes answer continues; No returns with nothing changed.
            if (MessageBox.Show("Parar o NORTETOR Inspect Agente?\n\nO serviço desliga agora (para de monitorar e de compartilhar a tela). Ele volta a ligar quando o Windows reiniciar, ou pelo painel (Iniciar o agente). Para desligar de vez, use \"Remover o agente deste PC\".",
                "NORTETOR Inspect Agente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The stop itself runs in a separate process of the same executable. If that process
            // cannot start, the error is shown and the tray stays; otherwise the tray closes
            // without waiting for the process to finish.
            try { Process.Start(Application.ExecutablePath, "--parar-agente"); }
            catch (Exception ex) { MessageBox.Show("Não foi possível parar o agente:\n" + ex.Message, "NORTETOR Inspect Agente"); return; }
            Encerrar();
        }

        void Remover()
        {
            if (MessageBox.Show("Remover o NORTETOR Inspect Agente deste computador?\n\nTira o serviço, o início automático e o ícone. Para usar de novo, será preciso instalar outra vez (baixar e informar o token).",
                "NORTETOR Inspect Agente", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Same pattern as Parar: confirm, start a separate process with the remove switch, and
            // close the tray only if it started.
            try { Process.Start(Application.ExecutablePath, "--remover-agente"); }
            catch (Exception ex) { MessageBox.Show("Não foi possível remover o agente:\n" + ex.Message, "NORTETOR Inspect Agente"); return; }
            Encerrar();
        }

        /// <summary>
        /// Each cleanup step has its own try, so one failure does not skip the others. ExitThread
        /// then ends the message loop this context drives.
        /// </summary>
        void Encerrar()
        {
            try { icone.Visible = false; icone.Dispose(); } catch { }
            try { if (painel != null && !painel.IsDisposed) painel.Close(); } catch { }
            try { if (!vida.IsDisposed) vida.Dispose(); } catch { }
            ExitThread();
        }

        /// <summary>
        /// Uses the icon associated with the running executable first. If that throws or returns
        /// null, it draws a 32x32 teal circle with a white letter, and if drawing fails as well it
        /// falls back to the stock application icon.
        /// </summary>
        static Icon IconeNortetor()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) return icon;
            }
            catch { }
            try
            {
                using (var bmp = new Bitmap(32, 32))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        using (var bg = new SolidBrush(Color.FromArgb(38, 179, 163)))
                            g.FillEllipse(bg, 1, 1, 30, 30);
                        using (var f = new Font("Segoe UI", 15f, FontStyle.Bold))
                        using (var fw = new SolidBrush(Color.White))
                        {
                            var sf = new StringFormat();
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            g.DrawString("B", f, fw, new RectangleF(0, 1, 32, 32), sf);
                        }
                    }
                    // The icon handle is taken before the using block disposes the bitmap.
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch { return SystemIcons.Application; }
        }
    }

    /// <summary>
    /// Painel do ícone: mostra o que o agente está fazendo AGORA e se está conectado.
    /// Abre pelo ícone e se atualiza sozinho a cada segundo.
    /// Fechar no X só esconde (o ícone segue); encerrar mesmo é pelo menu do ícone.
    /// </summary>
    public class AgentePainel : Form
    {
        /// <summary>
        /// One value label per row, stored in the same order as rotulos: 0 server, 1 connection, 2
        /// service, 3 screen, 4 version. Atualizar writes to them by these indexes.
        /// </summary>
        readonly Label[] valores = new Label[5];
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Shown only while the service is installed but not running.
        /// </summary>
        Button btnIniciar;

        public AgentePainel()
        {
            Text = "NORTETOR Inspect Agente";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 230);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var tit = new Label();
            tit.Text = "NORTETOR Inspect Agente";
            tit.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            tit.SetBounds(16, 14, 408, 28);
            Controls.Add(tit);

            // Rows start at y=56 and step by 30 pixels, so the fifth row sits at 176, just above
            // the buttons at 192.
            string[] rotulos = {"Servidor:", "Conexão:", "Serviço (sempre ligado):", "Tela ao vivo:", "Versão:"};
            int y = 56;
            for (int i = 0; i < rotulos.Length; i++)
            {
                var r = new Label();
                r.Text = rotulos[i];
                r.ForeColor = Color.FromArgb(90, 100, 115);
                r.SetBounds(16, y, 170, 22);
                r.TextAlign = ContentAlignment.MiddleLeft;
                Controls.Add(r);
                var v = new Label();
                v.SetBounds(190, y, 234, 22);
                v.TextAlign = ContentAlignment.MiddleLeft;
                v.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                Controls.Add(v);
                valores[i] = v;
                y += 30;
            }

            btnIniciar = new Button();
            btnIniciar.Text = "Iniciar o agente";
            btnIniciar.SetBounds(16, 192, 150, 28);
            btnIniciar.Visible = false;
            btnIniciar.Click += (s, e) =>
            {
                // Starts the service through a separate process; the new state appears on a later
                // timer tick.
                try { Process.Start(Application.ExecutablePath, "--iniciar-agente"); } catch { }
            };
            Controls.Add(btnIniciar);

            var fechar = new Button();
            fechar.Text = "Fechar";
            fechar.SetBounds(344, 192, 80, 28);
            fechar.Click += (s, e) => Hide();
            Controls.Add(fechar);

            // A WinForms timer raises Tick on the UI thread, so Atualizar can set label text
            // directly. The call right after Start fills the labels so the panel is not blank for
            // the first second.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += (s, e) => Atualizar();
            timer.Start();
            Atualizar();
        }

        /// <summary>
        /// Rereads every status source on each call instead of caching anything, so the panel shows
        /// changes within about a second.
        /// </summary>
        void Atualizar()
        {
            string url = EnvioNortetor.Url;
            // An empty URL counts as not configured and is shown in amber.
            valores[0].Text = url == "" ? "(não configurado)" : url;
            valores[0].ForeColor = url == "" ? Color.FromArgb(178, 110, 40) : Color.Black;

            bool conectado = Agente.Conectado;
            // DateTime.MinValue in UltimoOk means there has been no successful contact yet, so the
            // panel shows that it is waiting rather than that the connection was lost.
            valores[1].Text = conectado ? "Conectado" : (Agente.UltimoOk == DateTime.MinValue ? "Aguardando..." : "Sem conexão");
            valores[1].ForeColor = conectado ? Color.FromArgb(30, 140, 90) : Color.FromArgb(178, 58, 46);

            bool instalado = Agente.ServicoInstalado;
            // ServicoRodando is read only when the service is installed; when it is not installed,
            // the start button stays hidden.
            bool rodando = instalado && Agente.ServicoRodando;
            valores[2].Text = !instalado ? "Não instalado" : (rodando ? "Rodando" : "Parado");
            valores[2].ForeColor = !instalado ? Color.FromArgb(90, 100, 115) : (rodando ? Color.FromArgb(30, 140, 90) : Color.FromArgb(178, 58, 46));
            if (btnIniciar != null) btnIniciar.Visible = instalado && !rodando;

            bool tela = Tela.Transmitindo;
            // When the screen is not being transmitted, the agent's current activity is shown,
            // except that the value "Parado" is displayed as "Parada".
            valores[3].Text = tela ? "Transmitindo agora" : (Agente.Atividade != "Parado" ? Agente.Atividade : "Parada");
            valores[3].ForeColor = tela ? Color.FromArgb(178, 58, 46) : Color.Black;

            valores[4].Text = Instalador.Versao;
            valores[4].ForeColor = Color.Black;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Other close reasons, such as Windows shutting down, go on to the base handler and
            // actually close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;   // X = esconder; o ícone segue na bandeja
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
