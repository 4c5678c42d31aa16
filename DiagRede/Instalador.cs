/*
 * Installs and removes the tool in two independent ways. In the per-user way, Instalar copies the
 * running executable into the user's LocalApplicationData Programs folder, migrates results and
 * config from the older install folder, creates Start menu and desktop shortcuts, writes an HKCU
 * uninstall entry and launches the copy. Desinstalar reverses this and hands file deletion to a
 * delayed cmd process, because the running executable is locked. In the machine-wide way,
 * InstalarAgente first stops any running agent, then copies the executable to Program Files,
 * writes machine config, installs the service, and adds a logon Run value, shared shortcuts and an
 * HKLM uninstall entry; RemoverAgente undoes each step. Most steps swallow their own exceptions so
 * that one failure does not stop the rest. EstadoRede and InfoWifi only hold network and Wi-Fi
 * readings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DiagRede {
  // O agente: executável copiado (sem chave) em C:\Program Files\NORTETOR Inspect,
  // com atalhos no menu Iniciar e na Área de Trabalho compartilhados.
  public static class Instalador {
  // Nome/pastas internas mantidos como estão (o app continua sendo o mesmo);
  // o que aparece ao cliente agora é "NORTETOR Inspect".
    public const string Versao = "1.9.1";
    /// <summary>
    /// Per-user uninstall entry, written under HKCU by Instalar and deleted by Desinstalar.
    /// </summary>
    const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NortetorInspect";

    /// <summary>
    /// HKLM Run key: the value stored under it starts the agent window with --agente at every
    /// user's logon.
    /// </summary>
    const string ChaveRunMaquina = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValorRunTela    = "NORTETOR Inspect Agente (tela)";
    /// <summary>
    /// The agent has its own HKLM uninstall entry, separate from the per-user one, so both installs
    /// can appear and be removed independently.
    /// </summary>
    const string ChaveDesinstalarAgente = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NortetorInspectAgente";

    /// <summary>
    /// Lives under the user's own profile, so the per-user install needs no machine-wide write
    /// access.
    /// </summary>
    public static string PastaInstalacao {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "NortetorInspect"); }
    }
    public static string ExeInstalado {
      get { return Path.Combine(PastaInstalacao, "Nortetor Inspect.exe"); }
    }
    // o mapeamento é notoriamente confuso: Programs = menu Iniciar do USUÁRIO; AppData\...\StartMenu = 'Aplicativos' do Iniciar; CommonPrograms = menu Iniciar de TODOS
    static string AtalhoMenu {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        "NORTETOR Inspect.lnk"); }
    }
    static string AtalhoDesktop {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "NORTETOR Inspect.lnk"); }
    }
    /// <summary>
    /// Both paths go through GetFullPath and an ordinal ignore-case compare, so relative forms or
    /// different letter casing of the same file still match.
    /// </summary>
    public static bool RodandoInstalado {
      get { return string.Equals(Path.GetFullPath(Application.ExecutablePath),
        Path.GetFullPath(ExeInstalado), StringComparison.OrdinalIgnoreCase); }
    }

    // ---- agente headless (sessão 0: SYSTEM, sem janela, sem tray) ----
    public static string PastaAgente {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "NORTETOR Inspect"); }
    }
    public static string ExeAgente {
      get { return Path.Combine(PastaAgente, "Nortetor Inspect.exe"); }
    }
    static string AtalhoAgente {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        "NORTETOR Inspect Agente.lnk"); }
    }
    // atalho visível na ÁREA DE TRABALHO COMPARTILHADA: todo usuário que logar na máquina
    // pode abrir a tela do agente com 2 cliques.
    static string AtalhoAgenteDesktop {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        "NORTETOR Inspect Agente.lnk"); }
    }

    // cópia do mesmo .exe na pasta de programa, registro de desinstalação e
    // o serviço do agente.
    public static bool InstalarAgente(string url, string token) {
      // This must come before the copy, because a running agent from an earlier install keeps the
      // target executable in use and the overwrite would fail.
      PararInstanciasAgente(); // upgrade: libera o .exe (instâncias de uma versão anterior)
      try {
        Directory.CreateDirectory(PastaAgente);
        // se já roda da pasta do agente, copiar o exe pra si mesmo seria inútil (e travaria)
        if (!string.Equals(Path.GetFullPath(Application.ExecutablePath),
              Path.GetFullPath(ExeAgente), StringComparison.OrdinalIgnoreCase))
          Cadastro.CopiarSemChave(ExeAgente);
      } catch (Exception ex) {
        string msg = "Não foi possível copiar o Agente para " + PastaAgente + ":\n" + ex.Message;
        // In silent mode the failure is only logged; either way nothing is registered and the
        // method returns false.
        if (Cadastro.Silencioso) Cadastro.Log(msg); else MessageBox.Show(msg, "NORTETOR Inspect Agente");
        return false;
      }

      // configuração da máquina: com url e token informados, grava-os; senão só prepara
      if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(token))
        EnvioNortetor.ConfigurarMaquina(url, token);
      else EnvioNortetor.PrepararConfigMaquina();
      // The return value reflects only the service install; every later step ignores its own
      // failures.
      bool ok = ServicoAgente.Instalar(ExeAgente);

      // a tela do agente aparece no login de todo usuário (Run HKLM)
      try {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ChaveRunMaquina))
          k.SetValue(ValorRunTela, "\"" + ExeAgente + "\" --agente");
      } catch { }

      try { CriarAtalho(AtalhoAgente, ExeAgente, "--agente",
        "Abre o ícone e a tela do NORTETOR Inspect Agente (as credenciais já ficam salvas)."); } catch { }
      try { CriarAtalho(AtalhoAgenteDesktop, ExeAgente, "--agente",
        "Abre o ícone e a tela do NORTETOR Inspect Agente (as credenciais já ficam salvas)."); } catch { }

      // já abre a tela do agente nesta sessão (sem isto só no próximo login)
      try {
        // When the process runs as SYSTEM, it hands the launch to Sessao.IniciarNaSessaoAtiva so
        // the window opens in the logged-on user's session rather than its own.
        if (System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
          Sessao.IniciarNaSessaoAtiva(ExeAgente, "--agente"); // serviço SYSTEM: sobe na sessão do usuário
        else Process.Start(ExeAgente, "--agente");
      } catch { }

      try {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ChaveDesinstalarAgente)) {
          k.SetValue("DisplayName", "NORTETOR Inspect Agente");
          k.SetValue("DisplayVersion", Versao);
          k.SetValue("DisplayIcon", ExeAgente);
          k.SetValue("InstallLocation", PastaAgente);
          // The Apps list runs the agent executable with --remover-agente to uninstall.
          k.SetValue("UninstallString", "\"" + ExeAgente + "\" --remover-agente");
          // NoModify and NoRepair hide the Modify and Repair actions in the installed-programs
          // list.
          k.SetValue("NoModify", 1, RegistryValueKind.DWord);
          k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
      } catch { }
      return ok;
    }

    // todo .exe cujo caminho esteja DENTRO da pasta de programa é o próprio agente
    // (menos este processo, que pode ser o agente se reinstalando de lá)
    static void PararInstanciasAgente() {
      try { ServicoAgente.Remover(); } catch { }
      string pasta = Path.GetFullPath(PastaAgente);
      foreach (string nome in new[] { "Nortetor Inspect", "NortetorInspect" }) {
        try {
          foreach (Process p in Process.GetProcessesByName(nome)) {
            try {
              try {
                string caminho = null;
                // Reading MainModule can throw for processes this one may not inspect; those are
                // treated as having no path and are left alone.
                try { caminho = p.MainModule != null ? p.MainModule.FileName : null; } catch { caminho = null; }
                if (caminho != null && p.Id != Process.GetCurrentProcess().Id
                    && Path.GetFullPath(caminho).StartsWith(pasta, StringComparison.OrdinalIgnoreCase)) {
                  p.Kill();
                  // Waits at most 3000 ms per killed process before moving on.
                  p.WaitForExit(3000);
                }
              } catch { }
            } finally {
              try { p.Dispose(); } catch { }
            }
          }
        } catch { }
      }
      // A fixed extra pause after all kills, on top of the per-process waits.
      System.Threading.Thread.Sleep(1500); // dá tempo para a liberação do arquivo
    }

    /// <summary>
    /// Always returns true. Each step is independent, so a missing key, shortcut or file does not
    /// stop the ones after it.
    /// </summary>
    public static bool RemoverAgente() {
      ServicoAgente.Remover();
      try {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ChaveRunMaquina, true))
          if (k != null) k.DeleteValue(ValorRunTela, false);
      } catch { }
      try { Registry.LocalMachine.DeleteSubKeyTree(ChaveDesinstalarAgente, false); } catch { }
      try { File.Delete(AtalhoAgente); } catch { }
      try { File.Delete(AtalhoAgenteDesktop); } catch { }
      try { string cfg = Path.Combine(Pastas.RaizMaquina, "config-servico.ini"); if (File.Exists(cfg)) File.Delete(cfg); } catch { }
      // ping -n 4 sends four echoes about a second apart, which gives roughly three seconds for
      // this process to exit before rmdir runs.
      try {
        // o .exe pode estar em execução: apaga a pasta depois que o processo terminar
        if (Directory.Exists(PastaAgente))
          Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"" + PastaAgente + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
      } catch { }
      return true;
    }
    /// <summary>
    /// Only checks that the installed executable exists; it does not compare versions.
    /// </summary>
    public static bool JaInstalado { get { return File.Exists(ExeInstalado); } }

    /// <summary>
    /// Steps run in order inside one try block. The copy overwrites an existing install and fails
    /// if that copy is running. Any exception shows a dialog and returns false, leaving whatever
    /// earlier steps already created.
    /// </summary>
    public static bool Instalar(IWin32Window dono) {
      try {
        Directory.CreateDirectory(PastaInstalacao);
        File.Copy(Application.ExecutablePath, ExeInstalado, true);

        // 1.8.1 era "Broma Inspect"; migra uma versão antiga
        string migrado = MigrarVersaoAntiga();

        CriarAtalho(AtalhoMenu, ExeInstalado);
        CriarAtalho(AtalhoDesktop, ExeInstalado);

        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar)) {
          k.SetValue("DisplayName", "NORTETOR Inspect - Diagnóstico de Rede");
          k.SetValue("DisplayVersion", Versao);
          k.SetValue("DisplayIcon", ExeInstalado);
          k.SetValue("InstallLocation", PastaInstalacao);
          k.SetValue("UninstallString", "\"" + ExeInstalado + "\" --desinstalar");
          k.SetValue("NoModify", 1, RegistryValueKind.DWord);
          k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
          // Size in kilobytes as a DWORD, for example a 2,500,000-byte executable gives 2,500,000
          // / 1024 = 2441.
          k.SetValue("EstimatedSize", (int)(new FileInfo(ExeInstalado).Length / 1024), RegistryValueKind.DWord);
        }

        MessageBox.Show(dono,
          "NORTETOR Inspect instalado em:\n" + PastaInstalacao + "\n\n" +
          "Atalhos criados no Menu Iniciar e na Área de Trabalho.\n" +
          "Os resultados ficam em " + Path.Combine(PastaInstalacao, "Resultados") + "\n\n" +
          "Para remover: Configurações > Aplicativos > Aplicativos instalados > NORTETOR Inspect." + migrado,
          "NORTETOR Inspect");
        Process.Start(ExeInstalado);
        return true;
      } catch (Exception ex) {
        MessageBox.Show(dono, "Não foi possível instalar:\n" + ex.Message +
          "\n\nFeche outras janelas do NORTETOR Inspect e tente de novo.", "NORTETOR Inspect");
        return false;
      }
    }

    public static void Desinstalar() {
      DialogResult r = MessageBox.Show("Remover o NORTETOR Inspect deste computador?",
                                       "NORTETOR Inspect", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (r != DialogResult.Yes) return;

      string resultados = Path.Combine(PastaInstalacao, "Resultados");
      // The keep-results question is asked only when Resultados has entries. Otherwise guardar is
      // false and the whole folder is removed.
      bool temResultados = Directory.Exists(resultados) && Directory.GetFileSystemEntries(resultados).Length > 0;
      bool guardar = temResultados && MessageBox.Show(
        "Guardar os resultados salvos em\n" + resultados + " ?\n\n" +
        "Sim = guardar   Não = apagar tudo",
        "NORTETOR Inspect", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

      try { File.Delete(AtalhoMenu); } catch { }
      try { File.Delete(AtalhoDesktop); } catch { }
      try { Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false); } catch { }
      // The scheduler task and the running agent are stopped before the final message and the
      // delayed delete.
      Agendador.Remover();
      Agente.Desligar(); // encerra o agente

      MessageBox.Show(
        "NORTETOR Inspect removido." + (guardar ? "\nOs resultados continuam em " + resultados : ""),
        "NORTETOR Inspect");

      // o .exe está em execução: apaga a pasta depois que o processo terminar
      string comando = guardar
        ? "del /f /q \"" + ExeInstalado + "\""
        : "rmdir /s /q \"" + PastaInstalacao + "\"";
      // Keeping results deletes only the executable. Otherwise the whole install folder goes,
      // including config.ini and Resultados. The ping delay lets this process exit first.
      ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
        "/c ping 127.0.0.1 -n 4 > nul & " + comando);
      psi.CreateNoWindow = true;
      psi.UseShellExecute = false;
      try { Process.Start(psi); } catch { }
    }

    // Copia Resultados\ e config.ini da versão 1.8.1 ("Broma Inspect") e limpa o resto.
    static string MigrarVersaoAntiga() {
      // A results subfolder is copied only when no folder of the same name exists yet, and
      // config.ini only when the new one is missing, so a reinstall never overwrites newer data.
      // The old executable is deleted but the old folder stays. Any exception ends migration and
      // returns the notice built so far.
      string aviso = "";
      string antiga = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "BromaInspect");
      try {
        if (Directory.Exists(antiga)) {
          string resAntigo = Path.Combine(antiga, "Resultados");
          string resNovo = Path.Combine(PastaInstalacao, "Resultados");
          if (Directory.Exists(resAntigo)) {
            foreach (string sub in Directory.GetDirectories(resAntigo)) {
              string destino = Path.Combine(resNovo, Path.GetFileName(sub));
              if (!Directory.Exists(destino)) CopiarPasta(sub, destino);
            }
          }
          string cfgAntigo = Path.Combine(antiga, "config.ini");
          string cfgNovo = Path.Combine(PastaInstalacao, "config.ini");
          if (File.Exists(cfgAntigo) && !File.Exists(cfgNovo)) File.Copy(cfgAntigo, cfgNovo);
          try { File.Delete(Path.Combine(antiga, "BromaInspect.exe")); } catch { }
          aviso = "\n\nOs resultados da versão antiga (Broma Inspect) foram copiados. " +
                  "A pasta antiga ficou em " + antiga + " e pode ser apagada.";
        }
        // atalhos com o nome antigo
        foreach (Environment.SpecialFolder pasta in new[] {
          Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) {
          // Removes shortcuts with the old name from both the user's Start menu and desktop,
          // whether or not the old folder existed.
          try { File.Delete(Path.Combine(Environment.GetFolderPath(pasta), "Broma Inspect.lnk")); } catch { }
        }
        // registro de desinstalação da versão antiga
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BromaInspect", false); } catch { }
        // tarefa de agendamento da versão antiga
        if (Agendador.RemoverAntigo())
          aviso += "\n\nHavia um teste automático da versão antiga: salve o agendamento de novo na aba Agendar.";
      } catch { }
      return aviso;
    }

    /// <summary>
    /// Recursive copy that overwrites files already present at the destination.
    /// </summary>
    static void CopiarPasta(string origem, string destino) {
      Directory.CreateDirectory(destino);
      foreach (string arq in Directory.GetFiles(origem))
        File.Copy(arq, Path.Combine(destino, Path.GetFileName(arq)), true);
      foreach (string sub in Directory.GetDirectories(origem))
        CopiarPasta(sub, Path.Combine(destino, Path.GetFileName(sub)));
    }

    // Cria atalho .lnk via Shell COM (WScript.Shell) — sem dependência de DLL extra.
    static void CriarAtalho(string arquivoLnk, string alvo) {
      // Overload for the per-user shortcuts: no arguments and the default description.
      CriarAtalho(arquivoLnk, alvo, null, "NORTETOR Inspect - Diagnóstico de Rede");
    }
    /// <summary>
    /// Late-bound COM call, so exceptions propagate. Instalar reports them through its catch, while
    /// the agent path wraps each call in its own try.
    /// </summary>
    static void CriarAtalho(string arquivoLnk, string alvo, string argumentos, string descricao) {
      Type tipoShell = Type.GetTypeFromProgID("WScript.Shell");
      object shell = Activator.CreateInstance(tipoShell);
      object link = tipoShell.InvokeMember("CreateShortcut",
        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { arquivoLnk });
      Type tipoLink = link.GetType();
      tipoLink.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { alvo });
      if (!string.IsNullOrEmpty(argumentos))
        tipoLink.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { argumentos });
      // The working directory is the target's own folder, so relative files resolve beside the
      // executable.
      tipoLink.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link,
        new object[] { Path.GetDirectoryName(alvo) });
      tipoLink.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link,
        new object[] { descricao });
      // ",0" selects the first icon inside the executable.
      tipoLink.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link,
        new object[] { alvo + ",0" });
      tipoLink.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
    }
  }

  /// <summary>
  /// Data holder for one network interface reading. Dns starts as an empty list, so callers can add
  /// servers without a null check.
  /// </summary>
  public class EstadoRede {
    public NetworkInterface Nic;
    public string Interface;
    public int IfIndex;
    public bool SemFio;
    public string IP;
    public int Prefixo;
    public string Gateway;
    public string Dhcp;
    public bool Ipv6Global;
    public long VelocidadeMbps;
    public List<string> Dns = new List<string>();
  }

  /// <summary>
  /// Wi-Fi reading kept as plain strings, all of which stay null until set.
  /// </summary>
  public class InfoWifi {
    public string Ssid;
    public string Bssid;
    public string Sinal;
    public string Canal;
  }
}
