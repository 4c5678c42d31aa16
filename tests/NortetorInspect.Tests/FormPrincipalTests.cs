using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DiagRede;
using Xunit;

namespace NortetorInspect.Tests
{
    // The main window: monitoring from --iniciar and Comparar in Resultados
    public class FormPrincipalTests
    {
        static IEnumerable<Control> Todos(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x))); }

        // Opens the window on its own thread; quando decides, on every tick, whether to close it
        static void Abrir(Action<FormPrincipal> antes, Func<FormPrincipal, bool> quando, int segundos)
        {
            Exception erro = null;
            var t = new Thread(() =>
            {
                try
                {
                    var f = new FormPrincipal();
                    antes(f);
                    var timer = new System.Windows.Forms.Timer { Interval = 500 };
                    DateTime fim = DateTime.Now.AddSeconds(segundos);
                    timer.Tick += delegate
                    {
                        try { if (quando(f) || DateTime.Now > fim) { timer.Stop(); f.Close(); } }
                        catch (Exception ex) { erro = ex; timer.Stop(); f.Close(); }
                    };
                    timer.Start();
                    Application.Run(f);
                }
                catch (Exception ex) { erro = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (erro != null) throw new Exception("janela", erro);
        }

        [Fact]
        public void IniciarAoAbrirMonitoraEEncheOGrafico()
        {
            Util.Config("Local=Recepção");
            int antes = Directory.Exists(Pastas.Raiz) ? Directory.GetDirectories(Pastas.Raiz).Length : 0;
            int horas = 0;
            Abrir(f => f.IniciarAoAbrir(1, false), f =>
            {
                var g = Todos(f).OfType<GraficoHoras>().Single();
                horas = g.Dados.Count;
                return g.Dados.Sum(h => h.Total) >= 2;
            }, 40);
            Assert.InRange(horas, 1, 2);
            // fechar a janela para o teste, que ainda grava o resultado
            Assert.True(ServidorIA.Esperar(() => Directory.GetDirectories(Pastas.Raiz).Length > antes
                && Directory.GetDirectories(Pastas.Raiz).Any(p => File.Exists(Path.Combine(p, "relatorio.html")) && File.ReadAllText(Path.Combine(p, "resumo.ini")).Contains("Local=Recepção")), 20));
        }

        [Theory]
        [InlineData(10, 2, 20)]
        [InlineData(23, 1, 10)] // só a última hora do dia: um ponto por teste, entre 22h e 23h
        public void CompararDesenhaUmaLinhaPorTesteMarcado(int hora, int horas, int pixels)
        {
            Util.Config();
            foreach (string p in Directory.GetDirectories(Pastas.Raiz)) Directory.Delete(p, true);
            foreach (int dia in new[] { 1, 2, 3 })
            {
                string pasta = Path.Combine(Pastas.Raiz, "2026030" + dia + "-100000");
                Directory.CreateDirectory(pasta);
                // horas com 30 amostras cada
                var estados = Enumerable.Range(0, 30 * horas).Select(i => i % (dia + 2) == 0 ? "TCP_LENTO" : "OK").ToArray();
                var sb = new StringBuilder(Amostra.Cabecalho + "\n");
                for (int i = 0; i < 30 * horas; i++)
                    sb.AppendLine(new Amostra { Quando = new DateTime(2026, 3, dia, hora + i / 30, i % 30, 0), Estado = estados[i], Ping1111 = 1, Tcp1111 = 1 }.Csv());
                File.WriteAllText(Path.Combine(pasta, "amostras.csv"), sb.ToString(), Encoding.UTF8);
            }
            var cores = new List<Color>();
            Abrir(f => { }, f =>
            {
                Todos(f).OfType<TabControl>().Single().SelectedIndex = 2;
                var lista = Todos(f).OfType<ListView>().Single(l => l.CheckBoxes);
                Assert.Equal(3, lista.Items.Count);
                lista.Items[0].Checked = lista.Items[2].Checked = true;
                Todos(f).OfType<Button>().Single(b => b.Text == "Comparar").PerformClick();
                var g = Todos(f).OfType<GraficoComparacao>().Single();
                using (var bmp = new Bitmap(g.Width, g.Height))
                {
                    g.DrawToBitmap(bmp, new Rectangle(0, 0, g.Width, g.Height));
                    for (int x = 0; x < bmp.Width; x++)
                        for (int y = 40; y < bmp.Height; y++) cores.Add(bmp.GetPixel(x, y));
                }
                return true;
            }, 20);
            Func<int, int, int, int> conta = (r, g2, b) => cores.Count(c => c.R == r && c.G == g2 && c.B == b);
            Assert.True(conta(196, 120, 20) > pixels, "1ª série");
            Assert.True(conta(31, 95, 139) > pixels, "2ª série");
            Assert.Equal(0, conta(47, 125, 79));
        }
    }
}
