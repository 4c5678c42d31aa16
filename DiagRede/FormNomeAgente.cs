using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiagRede
{
    /// <summary>
    /// Instalação pelo pacote com chave (baixado no NORTETOR IA): só pergunta o nome deste computador,
    /// cadastra no servidor e devolve o token que ele entregou.
    /// </summary>
    public class FormNomeAgente : Form
    {
        readonly string url, chave;
        TextBox txtNome;
        Label aviso;
        public string Token { get; private set; }

        public FormNomeAgente(string url, string chave)
        {
            this.url = url;
            this.chave = chave;
            Text = "Instalar NORTETOR Inspect Agente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(470, 196);
            Font = new Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var intro = new Label();
            intro.Text = "Este computador vai ficar sempre disponível para o NORTETOR IA\n(" + url + ").\nDê um nome para reconhecê-lo no painel.";
            intro.SetBounds(16, 14, 440, 54);
            Controls.Add(intro);

            var l1 = new Label();
            l1.Text = "Nome:";
            l1.SetBounds(16, 74, 72, 22);
            l1.TextAlign = ContentAlignment.MiddleLeft;
            txtNome = new TextBox();
            txtNome.SetBounds(92, 72, 360, 24);
            txtNome.Text = Environment.MachineName;
            Controls.Add(l1);
            Controls.Add(txtNome);

            aviso = new Label();
            aviso.SetBounds(16, 106, 440, 38);
            aviso.ForeColor = Color.FromArgb(110, 110, 110);
            Controls.Add(aviso);

            var ok = new Button();
            ok.Text = "Cadastrar e instalar";
            ok.SetBounds(256, 154, 130, 30);
            ok.Click += (s, e) => Confirmar();
            var cancel = new Button();
            cancel.Text = "Cancelar";
            cancel.SetBounds(392, 154, 62, 30);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        void Confirmar()
        {
            string nome = txtNome.Text.Trim();
            if (nome == "") { Falha("Informe o nome deste computador."); return; }
            aviso.Text = "Cadastrando no NORTETOR IA...";
            aviso.ForeColor = Color.FromArgb(110, 110, 110);
            Cursor = Cursors.WaitCursor;
            Refresh();
            string msg;
            string tok = Cadastro.Cadastrar(url, chave, nome, out msg);
            Cursor = Cursors.Default;
            if (tok == null) { Falha("Cadastro recusado: " + msg); return; }
            Token = tok;
            DialogResult = DialogResult.OK;
            Close();
        }

        void Falha(string texto)
        {
            aviso.Text = texto;
            aviso.ForeColor = Color.FromArgb(178, 58, 46);
        }
    }
}
