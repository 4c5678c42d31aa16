using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DiagRede;

namespace NortetorInspect.Tests
{
    // Helpers: the program's entry point, config.ini, temp folders and the NORTETOR IA stand-in.
    static class Util
    {
        /// <summary>
        /// The assembly that defines Pastas is the program under test, and Rodar, Exe and Raiz all
        /// derive from it.
        /// </summary>
        public static Assembly Programa { get { return typeof(Pastas).Assembly; } }

        // Main as the exe runs it, with the console captured
        public static int Rodar(out string saida, params string[] args)
        {
            var antes = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The args array is passed as Main's single parameter. Console.Out is restored in
            // finally, so saida is filled even if Main throws.
            try { return (int)Programa.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(antes); saida = sw.ToString(); }
        }

        public static string Exe { get { return Programa.Location; } }

        // Runs acao on a thread with a message loop and closes each dialog it opens; returns their texts.
        public static System.Collections.Generic.List<string> FecharDialogos(Action acao)
        {
            var textos = new System.Collections.Generic.List<string>();
            Exception erro = null;
            var t = new Thread(() =>
            {
                // This WinForms timer ticks only while acao pumps messages on this thread, for
                // example inside ShowDialog.
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += delegate
                {
                    // OpenForms is copied first because Close removes forms from the live
                    // collection during the loop.
                    foreach (System.Windows.Forms.Form f in new System.Collections.ArrayList(System.Windows.Forms.Application.OpenForms))
                    {
                        string texto = f.Text;
                        foreach (System.Windows.Forms.Control c in f.Controls) texto += "\n" + c.Text;
                        textos.Add(texto);
                        f.Close();
                    }
                };
                timer.Start();
                try { acao(); } catch (Exception ex) { erro = ex; }
                timer.Dispose();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // An exception from acao is rethrown on the caller's thread, with the text of every
            // dialog closed before it failed.
            if (erro != null) throw new Exception("falhou com diálogos: " + string.Join(" | ", textos), erro);
            return textos;
        }

        public static int Processo(string exe, string args, out string saida, string pasta = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (pasta != null) psi.WorkingDirectory = pasta;
            using (var p = Process.Start(psi))
            {
                // The result is all of standard output followed by all of standard error, not
                // interleaved.
                saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string Temp()
        {
            // The folder name is nti- plus the first 8 hex digits of a new GUID, for example
            // nti-3f2a9c1b.
            string d = Path.Combine(Path.GetTempPath(), "nti-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // config.ini of the tests' Raiz: probes pointed at the test network's router
        public static void Config(params string[] linhas) { ConfigEm(Path.GetDirectoryName(Pastas.Raiz), linhas); }

        public static void ConfigEm(string pasta, params string[] linhas)
        {
            // the first line of a key wins: the test's own lines come first
            var l = new System.Collections.Generic.List<string>(linhas) {
                "AlvoInternet1=" + (Environment.GetEnvironmentVariable("REDE_ALVO1") ?? "127.0.0.1"),
                "AlvoInternet2=" + (Environment.GetEnvironmentVariable("REDE_ALVO2") ?? "127.0.0.1"),
                "AlvoIPv6=::1" };
            // The file is overwritten on each call. Without REDE_ALVO1 or REDE_ALVO2, both
            // internet targets become 127.0.0.1.
            File.WriteAllLines(Path.Combine(pasta, "config.ini"), l.ToArray(), Encoding.UTF8);
        }

        public static int PortaLivre()
        {
            // Port 0 lets the OS choose a free loopback port, and the listener is stopped so the
            // caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Three levels above the assembly's folder. ServidorIA finds its script under this path.
        /// </summary>
        public static string Raiz { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "..", "..", "..")); } }
    }

    // The NORTETOR IA stand-in (stubs/nortetor-ia/servidor.py) on 127.0.0.1
    sealed class ServidorIA : IDisposable
    {
        readonly Process p;
        public readonly string Url, Pasta, Token = "tok-teste";

        public ServidorIA(string extra = "")
        {
            int porta = Util.PortaLivre();
            Url = "http://127.0.0.1:" + porta;
            Pasta = Util.Temp();
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Util.Raiz, "stubs", "nortetor-ia", "servidor.py") + "\" --porta " + porta
                + " --token " + Token + " --pasta \"" + Pasta + "\" " + extra);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            p = Process.Start(psi);
            // The constructor does not return until the server has written its first line of
            // output.
            p.StandardOutput.ReadLine();
        }

        public string Get(string caminho)
        {
            using (var w = new WebClient()) { w.Encoding = Encoding.UTF8; return w.DownloadString(Url + caminho); }
        }

        public string Post(string caminho, string json)
        {
            using (var w = new WebClient()) { w.Encoding = Encoding.UTF8; return w.UploadString(Url + caminho, json); }
        }

        public static bool Esperar(Func<bool> condicao, int segundos)
        {
            // Checks five times a second. For segundos=2 that is up to 10 sleeps of 200 ms, plus
            // one final check.
            for (int i = 0; i < segundos * 5; i++) { if (condicao()) return true; Thread.Sleep(200); }
            return condicao();
        }

        /// <summary>
        /// Errors from Kill or WaitForExit are swallowed, so Dispose does not throw.
        /// </summary>
        public void Dispose() { try { p.Kill(); p.WaitForExit(); } catch { } }
    }
}
