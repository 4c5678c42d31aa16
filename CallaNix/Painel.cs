/*
 * Holds a fixed dark palette as shared static colours and a plain row record whose Cor field takes
 * one of the palette's status colours to show beside the status text.
 */
using System.Drawing;

namespace CallaNix
{
    /// <summary>
    /// Each colour is static readonly, so it is built once on first use of the class and cannot be
    /// reassigned.
    /// </summary>
    internal static class Cores
    {
        public static readonly Color Fundo    = Color.FromArgb(38, 43, 55);   // cinza azulado, não preto puro
        public static readonly Color Topo     = Color.FromArgb(46, 52, 66);
        public static readonly Color Tabela   = Color.FromArgb(33, 38, 49);
        public static readonly Color Linha    = Color.FromArgb(52, 58, 72);
        public static readonly Color Texto    = Color.FromArgb(230, 234, 240);
        public static readonly Color Texto2   = Color.FromArgb(152, 162, 179);

        public static readonly Color Botao    = Color.FromArgb(58, 65, 82);
        /// <summary>
        /// Ok, Erro, Aviso and Neutro are the status colours.
        /// </summary>
        public static readonly Color Ok       = Color.FromArgb(63, 185, 80);
        public static readonly Color Erro     = Color.FromArgb(248, 81, 73);
        public static readonly Color Aviso    = Color.FromArgb(210, 153, 34);
        public static readonly Color Neutro   = Color.FromArgb(139, 148, 158);
    }

    internal class Linha
    {
        public string Nome, Descricao, Info, Status;
        public Color Cor;
        /// <summary>
        /// Only copies its arguments into public fields, with no null checks.
        /// </summary>
        public Linha(string nome, string descricao, string info, string status, Color cor)
        {
            Nome = nome; Descricao = descricao; Info = info;
            Status = status; Cor = cor;
        }
    }
}
