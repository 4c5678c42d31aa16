using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiagRede
{
    /// <summary>
    /// Janela principal: Monitorar (teste com gráfico por hora e diagnóstico), Dispositivos (varredura),
    /// Resultados (histórico, relatório, e-mail e comparação) e Agendar (teste automático semanal).
    /// O Monitor avisa na thread dele; tudo passa para a thread da janela por BeginInvoke.
    /// </summary>
    public class FormPrincipal : Form
    {
        NumericUpDown nudMin, nudAgMin;
        CheckBox chkVarredura;
        TextBox txtLocal, txtLog, txtDiag, txtHora;
        Button btnIniciar, btnParar;
        GraficoHoras grafico;
        ProgressBar barra;
        Label lblVarredura, lblAgenda;
        ListView lvDisp, lvRes;
        GraficoComparacao comparacao;
        readonly CheckBox[] dias = new CheckBox[7];
        Monitor monitor;
        bool iniciarAoAbrir;

        public FormPrincipal()
        {
            Text = "NORTETOR Inspect - Diagnóstico de Rede " + Instalador.Versao;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 640);
            Font = new Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var abas = new TabControl();
            abas.Dock = DockStyle.Fill;
            abas.TabPages.Add(AbaMonitorar());
            abas.TabPages.Add(AbaDispositivos());
            abas.TabPages.Add(AbaResultados());
            abas.TabPages.Add(AbaAgendar());
            Controls.Add(abas);
        }

        TabPage AbaMonitorar()
        {
            var aba = new TabPage("Monitorar");
            var topo = new Panel();
            topo.Height = 72;
            topo.Dock = DockStyle.Top;
            topo.Controls.Add(Rotulo("Minutos:", 8, 10, 60));
            nudMin = new NumericUpDown();
            nudMin.SetBounds(70, 8, 70, 24);
            nudMin.Minimum = 1;
            nudMin.Maximum = 10080;
            nudMin.Value = 60;
            topo.Controls.Add(nudMin);
            chkVarredura = new CheckBox();
            chkVarredura.Text = "Varrer a rede (aparelhos)";
            chkVarredura.Checked = true;
            chkVarredura.SetBounds(156, 8, 180, 24);
            topo.Controls.Add(chkVarredura);
            topo.Controls.Add(Rotulo("Local:", 344, 10, 44));
            txtLocal = new TextBox();
            txtLocal.SetBounds(390, 8, 220, 24);
            txtLocal.Text = Pastas.Config("Local", "");
            topo.Controls.Add(txtLocal);
            btnIniciar = Botao("Iniciar", 8, 40, 90, Iniciar);
            btnParar = Botao("Parar", 104, 40, 90, () => { if (monitor != null) monitor.Parar(); });
            btnParar.Enabled = false;
            topo.Controls.Add(btnIniciar);
            topo.Controls.Add(btnParar);
            topo.Controls.Add(Botao("Abrir amostras.csv...", 200, 40, 150, AbrirCsv));
            if (!Instalador.RodandoInstalado)
                topo.Controls.Add(Botao("Instalar neste computador", 356, 40, 180, () => Instalador.Instalar(this)));

            txtDiag = Texto();
            txtDiag.Dock = DockStyle.Fill;
            txtDiag.Font = new Font(FontFamily.GenericMonospace, 9f);
            txtLog = Texto();
            txtLog.Dock = DockStyle.Bottom;
            txtLog.Height = 90;
            grafico = new GraficoHoras();
            grafico.Dock = DockStyle.Top;
            grafico.Height = 220;
            aba.Controls.Add(txtDiag);
            aba.Controls.Add(txtLog);
            aba.Controls.Add(grafico);
            aba.Controls.Add(topo);
            return aba;
        }

        TabPage AbaDispositivos()
        {
            var aba = new TabPage("Dispositivos");
            lvDisp = Lista(false, "IP", "MAC", "Fabricante", "Nome", "Observação");
            barra = new ProgressBar();
            barra.Dock = DockStyle.Top;
            barra.Height = 18;
            lblVarredura = new Label();
            lblVarredura.Dock = DockStyle.Top;
            lblVarredura.Height = 24;
            lblVarredura.Text = "A varredura roda no início de cada monitoramento (Varrer a rede).";
            aba.Controls.Add(lvDisp);
            aba.Controls.Add(barra);
            aba.Controls.Add(lblVarredura);
            return aba;
        }

        TabPage AbaResultados()
        {
            var aba = new TabPage("Resultados");
            lvRes = Lista(true, "Início", "Fim", "Local", "Amostras", "Quedas", "OK", "Conexões lentas", "Sem internet");
            var topo = new Panel();
            topo.Dock = DockStyle.Top;
            topo.Height = 40;
            topo.Controls.Add(Botao("Atualizar", 8, 6, 90, AtualizarResultados));
            topo.Controls.Add(Botao("Abrir relatório", 104, 6, 120, AbrirRelatorio));
            topo.Controls.Add(Botao("Enviar por e-mail", 230, 6, 130, EnviarEmail));
            topo.Controls.Add(Botao("Comparar", 366, 6, 90, Comparar));
            comparacao = new GraficoComparacao();
            comparacao.Dock = DockStyle.Bottom;
            comparacao.Height = 260;
            aba.Controls.Add(lvRes);
            aba.Controls.Add(comparacao);
            aba.Controls.Add(topo);
            AtualizarResultados();
            return aba;
        }

        TabPage AbaAgendar()
        {
            var aba = new TabPage("Agendar");
            string[] codigos = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
            string[] nomes = { "seg", "ter", "qua", "qui", "sex", "sáb", "dom" };
            aba.Controls.Add(Rotulo("Dias:", 12, 16, 60));
            for (int i = 0; i < 7; i++)
            {
                dias[i] = new CheckBox();
                dias[i].Text = nomes[i];
                dias[i].Tag = codigos[i];
                dias[i].SetBounds(80 + i * 60, 14, 58, 24);
                aba.Controls.Add(dias[i]);
            }
            aba.Controls.Add(Rotulo("Hora:", 12, 50, 60));
            txtHora = new TextBox();
            txtHora.SetBounds(80, 48, 70, 24);
            txtHora.Text = Pastas.Config("AgendaHora", "08:00");
            aba.Controls.Add(txtHora);
            aba.Controls.Add(Rotulo("Minutos:", 170, 50, 60));
            nudAgMin = new NumericUpDown();
            nudAgMin.SetBounds(232, 48, 70, 24);
            nudAgMin.Minimum = 1;
            nudAgMin.Maximum = 1440;
            nudAgMin.Value = 60;
            aba.Controls.Add(nudAgMin);
            aba.Controls.Add(Botao("Salvar agendamento", 12, 86, 150, Agendar));
            aba.Controls.Add(Botao("Remover agendamento", 168, 86, 150, () => { Agendador.Remover(); lblAgenda.Text = Agendador.Descricao(); }));
            lblAgenda = new Label();
            lblAgenda.SetBounds(12, 128, 840, 60);
            lblAgenda.Text = Agendador.Descricao();
            aba.Controls.Add(lblAgenda);
            return aba;
        }

        static Label Rotulo(string texto, int x, int y, int w)
        {
            var l = new Label();
            l.Text = texto;
            l.SetBounds(x, y, w, 22);
            return l;
        }

        static Button Botao(string texto, int x, int y, int w, Action acao)
        {
            var b = new Button();
            b.Text = texto;
            b.SetBounds(x, y, w, 28);
            b.Click += (s, e) => acao();
            return b;
        }

        static TextBox Texto()
        {
            var t = new TextBox();
            t.Multiline = true;
            t.ReadOnly = true;
            t.ScrollBars = ScrollBars.Vertical;
            return t;
        }

        static ListView Lista(bool marcar, params string[] colunas)
        {
            var lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.CheckBoxes = marcar;
            foreach (string c in colunas) lv.Columns.Add(c, 110);
            return lv;
        }

        // --iniciar N: o monitoramento começa assim que a janela aparece
        public void IniciarAoAbrir(int minutos, bool varredura)
        {
            nudMin.Value = Math.Max(nudMin.Minimum, Math.Min(nudMin.Maximum, minutos));
            chkVarredura.Checked = varredura;
            iniciarAoAbrir = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (iniciarAoAbrir) Iniciar();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (monitor != null && monitor.Rodando) monitor.Parar();
            base.OnFormClosing(e);
        }

        void NaTela(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); } catch { }
        }

        void Iniciar()
        {
            if (monitor != null && monitor.Rodando) return;
            string local = txtLocal.Text.Trim();
            Pastas.GravarConfig("Local", local);
            var m = new Monitor();
            m.Minutos = (int)nudMin.Value;
            m.Pasta = Pastas.NovoResultado();
            m.FazerVarredura = chkVarredura.Checked;
            m.Local = local;
            m.Mensagem += t => NaTela(() => txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + t + Environment.NewLine));
            m.NovaAmostra += a => NaTela(() => { grafico.Dados = Diagnosticos.PorHora(m.Copia()); grafico.Invalidate(); Text = "NORTETOR Inspect - " + a.Estado + " (" + a.Quando.ToString("HH:mm:ss") + ")"; });
            m.ProgressoVarredura += p => NaTela(() => { barra.Value = Math.Max(0, Math.Min(100, p)); lblVarredura.Text = "Varrendo a rede... " + p + "%"; });
            m.VarreduraPronta += l => NaTela(() => MostrarDispositivos(l));
            m.Terminou += () => NaTela(() =>
            {
                txtDiag.Text = m.Diagnostico.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                btnIniciar.Enabled = true;
                btnParar.Enabled = false;
                Text = "NORTETOR Inspect - Diagnóstico de Rede " + Instalador.Versao;
                AtualizarResultados();
            });
            monitor = m;
            txtLog.Clear();
            txtDiag.Clear();
            grafico.Dados = new List<HoraStat>();
            grafico.Invalidate();
            btnIniciar.Enabled = false;
            btnParar.Enabled = true;
            m.Iniciar();
        }

        void MostrarDispositivos(List<Dispositivo> lista)
        {
            lvDisp.Items.Clear();
            foreach (Dispositivo d in lista)
                lvDisp.Items.Add(new ListViewItem(new[] { d.IP, d.MAC, d.Fabricante, d.Nome, d.Obs }));
            lblVarredura.Text = lista.Count + " aparelho(s) encontrado(s) em " + DateTime.Now.ToString("dd/MM HH:mm") + ".";
        }

        void AbrirCsv()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "amostras.csv|*.csv";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    List<Amostra> am = Amostra.LerCsv(d.FileName);
                    grafico.Dados = Diagnosticos.PorHora(am);
                    grafico.Invalidate();
                    txtDiag.Text = Diagnosticos.Gerar(am, null, null, null, null, 0).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                }
                catch (Exception ex) { MessageBox.Show(this, "Não foi possível abrir:\n" + ex.Message, "NORTETOR Inspect"); }
            }
        }

        void AtualizarResultados()
        {
            lvRes.Items.Clear();
            foreach (ItemHistorico it in Historico.Listar(Pastas.Raiz))
            {
                var li = new ListViewItem(new[] { it.Inicio.ToString("dd/MM/yyyy HH:mm"), it.Fim.ToString("dd/MM HH:mm"), it.Local,
                    it.Amostras.ToString(), it.Quedas.ToString(), it.PctOk.ToString("N1") + "%", it.PctTcp.ToString("N1") + "%", it.PctSemInternet.ToString("N1") + "%" });
                li.Tag = it;
                lvRes.Items.Add(li);
            }
        }

        // O resultado marcado ou selecionado, para abrir ou enviar
        ItemHistorico Escolhido()
        {
            ListViewItem li = lvRes.SelectedItems.Count > 0 ? lvRes.SelectedItems[0] : lvRes.CheckedItems.Count > 0 ? lvRes.CheckedItems[0] : null;
            if (li == null) MessageBox.Show(this, "Selecione um resultado na lista.", "NORTETOR Inspect");
            return li == null ? null : (ItemHistorico)li.Tag;
        }

        void AbrirRelatorio()
        {
            ItemHistorico it = Escolhido();
            if (it == null) return;
            string arq = null;
            try
            {
                arq = Relatorio.SalvarDaPasta(it.Pasta, it.Local);
                Process.Start(arq);
            }
            catch (Exception ex) { MessageBox.Show(this, "Relatório: " + (arq ?? it.Pasta) + "\n" + ex.Message, "NORTETOR Inspect"); }
        }

        void EnviarEmail()
        {
            ItemHistorico it = Escolhido();
            if (it == null) return;
            Cursor = Cursors.WaitCursor;
            try { MessageBox.Show(this, EnvioEmail.Enviar(it.Pasta), "NORTETOR Inspect"); }
            catch (Exception ex) { MessageBox.Show(this, "Falhou: " + ex.Message, "NORTETOR Inspect"); }
            finally { Cursor = Cursors.Default; }
        }

        void Comparar()
        {
            var rotulos = new List<string>();
            var analises = new List<Analise>();
            foreach (ListViewItem li in lvRes.CheckedItems)
            {
                var it = (ItemHistorico)li.Tag;
                rotulos.Add(it.Inicio.ToString("dd/MM HH:mm") + (string.IsNullOrEmpty(it.Local) ? "" : " " + it.Local));
                analises.Add(ResultadoSalvo.Ler(it.Pasta).Analisar());
            }
            comparacao.Definir(rotulos, analises);
        }

        void Agendar()
        {
            try
            {
                Agendador.Criar(dias.Where(c => c.Checked).Select(c => (string)c.Tag).ToArray(), txtHora.Text.Trim(), (int)nudAgMin.Value);
                lblAgenda.Text = Agendador.Descricao();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "NORTETOR Inspect"); }
        }
    }
}
