/*
 * Dialog that collects a server address and a token, checks them with EnvioNortetor.Testar, and
 * only after a successful check exposes them through Endereco and Token with DialogResult OK. The
 * same form serves first installation and later reconfiguration: the flag only changes the title,
 * and a starting URL can be filled in beforehand. Endereco and Token stay null unless the result
 * is OK, so callers should read them only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DiagRede
{
    /// <summary>
    /// Instalação simples do Nortetor Inspect Agente para leigos: endereço + token → testa a conexão.
    /// Também serve de configuração depois (ícone da bandeja → "Configurar...", com a URL já preenchida).
    /// </summary>
    public class FormAgenteSetup : Form
    {
        TextBox txtUrl, txtToken;
        Label aviso;
        public string Endereco { get; private set; }
        public string Token { get; private set; }

        /// <summary>
        /// Installation title with an empty address field.
        /// </summary>
        public FormAgenteSetup() : this(null, false) { }

        public FormAgenteSetup(string urlInicial, bool configurar)
        {
            Text = configurar ? "Configurar NORTETOR Inspect Agente" : "Instalar NORTETOR Inspect Agente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(470, 230);
            Font = new Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var intro = new Label();
            intro.Text = "Este computador vai ficar sempre disponível para o NORTETOR IA.\nInforme o endereço do servidor e o token deste computador\n(NORTETOR IA → NORTETOR INSPECT → Inspect Agente).";
            intro.SetBounds(16, 14, 440, 54);
            Controls.Add(intro);

            var l1 = new Label();
            l1.Text = "Endereço:";
            l1.SetBounds(16, 74, 72, 22);
            l1.TextAlign = ContentAlignment.MiddleLeft;
            txtUrl = new TextBox();
            txtUrl.SetBounds(92, 72, 360, 24);
            if (!string.IsNullOrEmpty(urlInicial)) txtUrl.Text = urlInicial;
            Controls.Add(l1);
            Controls.Add(txtUrl);

            var l2 = new Label();
            l2.Text = "Token:";
            l2.SetBounds(16, 108, 72, 22);
            l2.TextAlign = ContentAlignment.MiddleLeft;
            txtToken = new TextBox();
            txtToken.SetBounds(92, 106, 360, 24);
            // The token is masked; the address stays readable.
            txtToken.UseSystemPasswordChar = true;
            Controls.Add(l2);
            Controls.Add(txtToken);

            aviso = new Label();
            aviso.SetBounds(16, 140, 440, 38);
            aviso.ForeColor = Color.FromArgb(110, 110, 110);
            Controls.Add(aviso);

            var ok = new Button();
            ok.Text = "Testar e instalar";
            ok.SetBounds(256, 188, 130, 30);
            ok.Click += (s, e) => Confirmar();
            var cancel = new Button();
            cancel.Text = "Cancelar";
            cancel.SetBounds(392, 188, 62, 30);
            // Cancel closes through DialogResult without running Confirmar, so Endereco and Token
            // stay null.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter runs Confirmar and Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        void Confirmar()
        {
            // Both values are trimmed, so input that is only whitespace counts as empty.
            string url = txtUrl.Text.Trim();
            string tok = txtToken.Text.Trim();
            if (url == "" || tok == "") { Falha("Preencha o endereço e o token."); return; }
            aviso.Text = "Testando a conexão...";
            aviso.ForeColor = Color.FromArgb(110, 110, 110);
            // The wait cursor and Refresh paint the message before the test, which blocks the UI
            // thread while it runs.
            Cursor = Cursors.WaitCursor;
            Refresh();
            try
            {
                // If Testar throws, the properties stay unset and the dialog stays open showing
                // the exception message. Only on success are the values stored and the dialog
                // closed with OK.
                EnvioNortetor.Testar(url, tok);     // confere o token antes de aceitar
                Endereco = url;
                Token = tok;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Falha("Não conectou: " + ex.Message);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Errors are shown in red; Confirmar resets the text to grey before each new test.
        /// </summary>
        void Falha(string texto)
        {
            aviso.Text = texto;
            aviso.ForeColor = Color.FromArgb(178, 58, 46);
        }
    }
}
