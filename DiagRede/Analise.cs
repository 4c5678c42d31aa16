/*
 * Data holders for the end-of-run analysis: per-hour counts, graded findings, and the summary
 * figures and text.
 */
using System;
using System.Collections.Generic;

namespace DiagRede
{
    public class HoraStat
    {
        public DateTime Inicio;
        public int Total, Ok, TcpLento, SemInternet;
        /// <summary>
        /// Percent from 0 to 100, zero when the hour has no samples, e.g. 30 slow of 120 gives
        /// 25.0.
        /// </summary>
        public double PctTcp { get { return Total == 0 ? 0 : 100.0 * TcpLento / Total; } }
        public double PctSemInternet { get { return Total == 0 ? 0 : 100.0 * SemInternet / Total; } }
    }

    public class Achado
    {
        public int Nivel; // 0 = grave, 1 = atenção, 2 = informativo, 3 = ok
        public string Texto;
        public Achado(int n, string t) { Nivel = n; Texto = t; }
    }

    public class Analise
    {
        public DateTime Inicio, Fim;
        public int Total;
        public int Quedas;
        public double PctOk, PctTcp, PctSemInternet;
        public double? PctIpv6;       // nulo se a medicao nao foi feita
        public int FaltasEnergia;
        public bool Cgnat;            // gateway sai para a internet por um IP de CGNAT (100.64.0.0/10)
        public List<Achado> Achados = new List<Achado>();
        public List<HoraStat> Horas = new List<HoraStat>();
        public string Texto = "";
        /// <summary>
        /// True when no samples were analysed, so the percentages carry no information.
        /// </summary>
        public bool Vazia { get { return Total == 0; } }
    }
}
