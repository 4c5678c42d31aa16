/*
 * Two double-buffered Windows Forms panels draw percentage charts with GDI+ on a 0 to 100% grid
 * lined every 25%. GraficoHoras paints a pair of bars for each entry of its public Dados list,
 * using PctTcp and PctSemInternet. GraficoComparacao is fed through Definir, which reduces each
 * Analise to 24 hourly slow-connection shares and invalidates the panel. Its OnPaint then draws
 * one line per test across the hours that have data in any series.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DiagRede
{
    // gráfico de barras simples: conexões lentas (TCP) e sem internet por hora do dia
    public class GraficoHoras : Panel
    {
        /// <summary>
        /// Read on every paint and drawn left to right in list order, one slot per entry, so list
        /// order is the time axis; changing it does not repaint by itself.
        /// </summary>
        public List<HoraStat> Dados = new List<HoraStat>();

        public GraficoHoras()
        {
            // ResizeRedraw repaints the whole panel on resize, which is needed because the plot
            // area is computed from Width and Height.
            DoubleBuffered = true;
            BackColor = Color.White;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using Font f = new Font("Segoe UI", 8.5f), negrito = new Font("Segoe UI", 9f, FontStyle.Bold);
            using Brush textoBr = new SolidBrush(Color.FromArgb(90, 101, 115));
            using Brush laranjaBr = new SolidBrush(Color.FromArgb(196, 120, 20));
            using Brush vermBr = new SolidBrush(Color.FromArgb(178, 58, 46));
            using Pen grade = new Pen(Color.FromArgb(225, 229, 234));

            // legenda
            g.DrawString("Por hora:", negrito, textoBr, 10, 6);
            g.FillRectangle(laranjaBr, 80, 10, 12, 10);
            g.DrawString("conexões lentas", f, textoBr, 96, 7);
            g.FillRectangle(vermBr, 210, 10, 12, 10);
            g.DrawString("sem internet", f, textoBr, 226, 7);

            // Leaves 48 px on the left for percentage labels, 32 px on top for the legend and 30
            // px below for hour labels, with at least 10 px each way on a tiny panel.
            Rectangle area = new Rectangle(48, 32, Math.Max(10, Width - 48 - 16), Math.Max(10, Height - 32 - 30));
            for (int pct = 0; pct <= 100; pct += 25)
            {
                // Integer math: with area.Height 200 and pct 25, yy is Bottom minus 50.
                int yy = area.Bottom - area.Height * pct / 100;
                g.DrawLine(grade, area.Left, yy, area.Right, yy);
                g.DrawString(pct + "%", f, textoBr, 8, yy - 7);
            }

            if (Dados == null || Dados.Count == 0)
            {
                g.DrawString("Sem dados. Rode um monitoramento ou abra um amostras.csv.", f, textoBr, area.Left + 10, area.Top + area.Height / 2 - 8);
                return;
            }

            float larg = (float)area.Width / Dados.Count;
            // Each bar is about larg/2.6 wide, capped at 18 px, so both bars and their 2 px gap
            // fit the slot; 24 entries over 480 px give larg 20 and bars about 7.7 px.
            float barWidth = Math.Max(1f, Math.Min(18f, larg / 2.6f));
            // Labels go on every labelStep-th slot so they stand at least 34 px apart; with larg
            // 10, labelStep is ceil(3.4) = 4.
            int labelStep = Math.Max(1, (int)Math.Ceiling(34f / Math.Max(1f, larg))); // evita qualquer sobreposicao
            for (int i = 0; i < Dados.Count; i++)
            {
                HoraStat h = Dados[i];
                float cx = area.Left + i * larg + larg / 2f;
                // Percentages are taken as 0 to 100, so 50% on a 200 px area gives a 100 px bar.
                float hTcp = (float)(area.Height * h.PctTcp / 100.0);
                float hOff = (float)(area.Height * h.PctSemInternet / 100.0);
                g.FillRectangle(laranjaBr, cx - barWidth - 1, area.Bottom - hTcp, barWidth, hTcp);
                g.FillRectangle(vermBr, cx + 1, area.Bottom - hOff, barWidth, hOff);

                if (i % labelStep == 0)
                {
                    string lab = h.Inicio.ToString("HH") + "h";
                    // The first label and every midnight label also carry day and month, so day
                    // changes show on the axis.
                    if (i == 0 || h.Inicio.Hour == 0) lab = h.Inicio.ToString("dd/MM") + " " + lab;
                    SizeF sz = g.MeasureString(lab, f);
                    g.DrawString(lab, f, textoBr, cx - sz.Width / 2, area.Bottom + 4);
                }
            }
        }
    }

    // gráfico de linhas: % de conexões lentas (TCP) por hora do dia, com 1 série por teste
    public class GraficoComparacao : Panel
    {
        private List<string> nomes = new List<string>();
        private List<double?[]> series = new List<double?[]>();
        private static readonly Color[] cores = new Color[]
        {
            Color.FromArgb(196, 120, 20), Color.FromArgb(31, 95, 139), Color.FromArgb(47, 125, 79),
            Color.FromArgb(178, 58, 46), Color.FromArgb(120, 70, 160), Color.FromArgb(90, 101, 115)
        };

        public GraficoComparacao()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            ResizeRedraw = true;
        }

        /// <summary>
        /// Replaces both lists; rotulos is kept as given and matched to the series by index for the
        /// legend.
        /// </summary>
        public void Definir(List<string> rotulos, List<Analise> analises)
        {
            nomes = rotulos;
            series = new List<double?[]>();
            foreach (Analise a in analises)
            {
                double?[] arr = new double?[24];
                // Entries from different days at the same hour are pooled by summing Total and
                // TcpLento before dividing, so the share is weighted by volume.
                foreach (var g in a.Horas.GroupBy(h => h.Inicio.Hour))
                {
                    int tot = g.Sum(h => h.Total);
                    // Hours with fewer than 20 connections stay null and become gaps; 30 total
                    // with 6 slow gives 20.0.
                    if (tot < 20) continue;
                    arr[g.Key] = 100.0 * g.Sum(h => h.TcpLento) / tot;
                }
                series.Add(arr);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using Font f = new Font("Segoe UI", 8.5f), negrito = new Font("Segoe UI", 9f, FontStyle.Bold);
            using Brush tb = new SolidBrush(Color.FromArgb(90, 101, 115));
            using Pen grade = new Pen(Color.FromArgb(225, 229, 234));

            g.DrawString("Conexões lentas por hora do dia", negrito, tb, 10, 6);
            if (series.Count == 0)
            {
                g.DrawString("Marque dois ou mais testes na lista e clique em Comparar.", f, tb, 60, Height / 2 - 8);
                return;
            }

            // legenda: 1 entrada por teste, à direita do título
            int x = 230;
            for (int k = 0; k < nomes.Count; k++)
            {
                Color c = cores[k % cores.Length];
                using (Brush amostra = new SolidBrush(c)) g.FillRectangle(amostra, x, 10, 14, 4);
                string nm = nomes[k];
                g.DrawString(nm, f, tb, x + 18, 4);
                // Each entry advances x by the measured name width plus 28 px for the swatch and
                // spacing.
                x += 28 + (int)g.MeasureString(nm, f).Width;
            }

            // If no series has a value, hFim stays below hIni; otherwise they become the earliest
            // and latest hour with data.
            int hIni = 23, hFim = 0;
            foreach (double?[] arr in series)
                for (int h = 0; h < 24; h++)
                    if (arr[h].HasValue) { hIni = Math.Min(hIni, h); hFim = Math.Max(hFim, h); }
            if (hFim < hIni) return; // nenhum dado
            // Widening a single hour to two keeps the divisor in px from being zero; at 23h, where
            // the day ends, the hour before is added instead.
            if (hFim == hIni) { if (hFim < 23) hFim = hIni + 1; else hIni = hFim - 1; }

            Rectangle area = new Rectangle(48, 30, Math.Max(10, Width - 70), Math.Max(10, Height - 58));
            for (int pct = 0; pct <= 100; pct += 25)
            {
                int yy = area.Bottom - area.Height * pct / 100;
                g.DrawLine(grade, area.Left, yy, area.Right, yy);
                g.DrawString(pct + "%", f, tb, 8, yy - 7);
            }
            // With hIni 8, hFim 18 and a width of 500, hour 13 lands 250 px from the left.
            Func<int, float> px = (h) => area.Left + (float)(h - hIni) * area.Width / (hFim - hIni);
            for (int h = hIni; h <= hFim; h++)
            {
                string lab = h + "h";
                SizeF sz = g.MeasureString(lab, f);
                g.DrawString(lab, f, tb, px(h) - sz.Width / 2, area.Bottom + 4);
            }

            for (int k = 0; k < series.Count; k++)
            {
                using Pen p = new Pen(cores[k % cores.Length], 2.2f);
                using Brush br = new SolidBrush(cores[k % cores.Length]);
                // prev is the last point of the current run, so only consecutive valued hours are
                // joined.
                PointF? prev = null;
                for (int h = hIni; h <= hFim; h++)
                {
                    if (!series[k][h].HasValue) { prev = null; continue; } // horas sem dado = furo na série
                    PointF pt = new PointF(px(h), area.Bottom - (float)(area.Height * series[k][h].Value / 100.0));
                    if (prev.HasValue) g.DrawLine(p, prev.Value, pt);
                    // Every valued hour gets a 6 px dot, so an hour with gaps on both sides still
                    // shows.
                    g.FillEllipse(br, pt.X - 3, pt.Y - 3, 6, 6);
                    prev = pt;
                }
            }
        }
    }
}
