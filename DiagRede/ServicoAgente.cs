/*
 * The agent as a Windows service (NortetorInspectAgente). Executar hands the service to the
 * service manager; its start runs Agente.Rodar on its own thread in ModoServico, its stop ends
 * that loop. Instalar, Remover, Iniciar and Parar drive the service manager through sc.exe, the
 * way the rest of the program drives schtasks.exe, netsh and pktmon, and keep the last failure in
 * UltimoErro. Sessao starts the tray in the logged-on user's session when the installer runs as
 * SYSTEM, through the WTS and CreateProcessAsUser calls of Windows.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace DiagRede
{
    public static class ServicoAgente
    {
        public const string Nome = "NortetorInspectAgente";
        public static string UltimoErro = "";

        public static void Executar() { ServiceBase.Run(new Servico()); }

        class Servico : ServiceBase
        {
            Thread laco;
            volatile bool parando;

            public Servico() { ServiceName = Nome; CanStop = true; }

            protected override void OnStart(string[] args)
            {
                EnvioNortetor.ModoServico = true;
                laco = new Thread(() =>
                {
                    try { Agente.Rodar(); } catch (Exception ex) { Agente.Log("Serviço: " + ex.Message); }
                    // desligado por --agente-desligar: o serviço para junto, e o processo com ele
                    if (!parando) { Stop(); Environment.Exit(0); }
                });
                laco.IsBackground = true;
                laco.Start();
            }

            protected override void OnStop()
            {
                parando = true;
                Agente.Parar();
                if (laco != null && laco != Thread.CurrentThread) laco.Join(10000); // Stop() do próprio laço
            }
        }

        public static bool Instalar(string exe)
        {
            UltimoErro = "";
            if (Sc("create " + Nome + " binPath= \"\\\"" + exe + "\\\" --servico\" start= auto DisplayName= \"NORTETOR Inspect Agente\"") != 0) return false;
            return Iniciar();
        }

        public static void Remover()
        {
            if (Consultar() == null) return;
            Parar();
            Sc("delete " + Nome);
        }

        public static bool Iniciar() { return Sc("start " + Nome) == 0; }

        public static void Parar() { Sc("stop " + Nome); }

        // Texto do "sc query" do serviço, ou null quando ele não está instalado.
        internal static string Consultar()
        {
            string saida;
            try { return Rodar("query " + Nome, out saida) == 0 ? saida : null; }
            catch { return null; }
        }

        static int Sc(string args)
        {
            string saida;
            int rc;
            try { rc = Rodar(args, out saida); }
            catch (Exception ex) { rc = -1; saida = ex.Message; }
            if (rc != 0) UltimoErro = "sc " + args.Split(' ')[0] + ": " + saida;
            return rc;
        }

        static int Rodar(string args, out string saida)
        {
            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                saida = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        }
    }

    public static class Sessao
    {
        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessao, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder linha, IntPtr pa, IntPtr ta, bool herda,
            uint flags, IntPtr ambiente, string pasta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        public static void IniciarNaSessaoAtiva(string exe, string argumentos)
        {
            uint sessao = WTSGetActiveConsoleSessionId();
            IntPtr token;
            if (sessao == 0xFFFFFFFF || !WTSQueryUserToken(sessao, out token))
                throw new Exception("nenhum usuário logado na sessão ativa (" + Marshal.GetLastWin32Error() + ").");
            try
            {
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\" " + argumentos), IntPtr.Zero, IntPtr.Zero, false,
                        0, IntPtr.Zero, System.IO.Path.GetDirectoryName(exe), ref si, out pi))
                    throw new Exception("CreateProcessAsUser falhou (" + Marshal.GetLastWin32Error() + ").");
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
            }
            finally { CloseHandle(token); }
        }
    }
}
