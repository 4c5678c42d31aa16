/*
 * Guesses a device's maker from the first three bytes of its MAC, then lets its host name override
 * or fill that in. Identificar changes the Dispositivo in place and expects the dash-separated
 * upper-case MAC form that TabelaArp produces.
 */
using System;
using System.Collections.Generic;

namespace DiagRede
{
    /// <summary>
    /// Identificar reads MAC and Nome and overwrites Fabricante.
    /// </summary>
    public class Dispositivo { public string IP, MAC, Fabricante, Nome, Obs; }

    public static class Fabricantes
    {
        // Tabela parcial de OUIs (os 3 primeiros bytes do MAC) de fabricantes
        // comuns. Não pretende ser completa: o que falta aparece em branco.
        static readonly Dictionary<string, string> oui = new Dictionary<string, string>
        {
            {"18-FD-74","MikroTik"},{"04-F4-1C","MikroTik"},{"4C-5E-0C","MikroTik"},
            {"64-D1-54","MikroTik"},{"6C-3B-6B","MikroTik"},{"D4-CA-6D","MikroTik"},
            {"E4-8D-8C","MikroTik"},{"CC-2D-E0","MikroTik"},{"B8-69-F4","MikroTik"},
            {"2C-C8-1B","MikroTik"},{"74-4D-28","MikroTik"},{"48-8F-5A","MikroTik"},
            {"DC-2C-6E","MikroTik"},{"08-55-31","MikroTik"},{"C4-AD-34","MikroTik"},
            {"78-9A-18","MikroTik"},{"D4-01-C3","MikroTik"},{"48-A9-8A","MikroTik"},
            {"F4-1E-57","MikroTik"},
            {"B4-C0-C3","TP-Link"},{"54-AF-97","TP-Link"},{"50-C7-BF","TP-Link"},
            {"F4-F2-6D","TP-Link"},{"EC-08-6B","TP-Link"},{"A0-F3-C1","TP-Link"},
            {"98-DA-C4","TP-Link"},{"60-32-B1","TP-Link"},{"14-EB-B6","TP-Link"},
            {"30-B5-C2","TP-Link"},{"C0-25-E9","TP-Link"},
            {"A8-02-DB","ZTE"},{"94-28-6F","ZTE"},
            {"24-5A-4C","Ubiquiti"},{"74-83-C2","Ubiquiti"},{"78-8A-20","Ubiquiti"},
            {"B4-FB-E4","Ubiquiti"},{"F0-9F-C2","Ubiquiti"},{"FC-EC-DA","Ubiquiti"},
            {"68-72-51","Ubiquiti"},{"80-2A-A8","Ubiquiti"},{"DC-9F-DB","Ubiquiti"},
            {"18-E8-29","Ubiquiti"},{"E0-63-DA","Ubiquiti"},{"04-18-D6","Ubiquiti"},
            {"44-D9-E7","Ubiquiti"},{"70-A7-41","Ubiquiti"},
            {"18-C0-4D","Gigabyte (PC)"},{"B4-2E-99","Gigabyte (PC)"},{"E0-D5-5E","Gigabyte (PC)"},
            {"00-E0-4C","Realtek (placa de rede)"},
            {"B8-27-EB","Raspberry Pi"},{"DC-A6-32","Raspberry Pi"},{"E4-5F-01","Raspberry Pi"},
            {"D8-3A-DD","Raspberry Pi"},{"28-CD-C1","Raspberry Pi"},
            {"44-19-B6","Hikvision"},{"4C-BD-8F","Hikvision"},{"C0-56-E3","Hikvision"},
            {"BC-AD-28","Hikvision"},{"54-C4-15","Hikvision"},{"A4-14-37","Hikvision"}
        };

        public static void Identificar(Dispositivo d)
        {
            // Reset first, so an unknown device ends with an empty string, never null.
            d.Fabricante = "";
            if (!string.IsNullOrEmpty(d.MAC) && d.MAC.Length >= 8)
            {
                // The key is the first eight characters, so "b8-27-eb-12-34-56" gives "B8-27-EB";
                // a colon-separated MAC never matches.
                string chave = d.MAC.Substring(0, 8).ToUpperInvariant();
                string fab;
                if (oui.TryGetValue(chave, out fab)) d.Fabricante = fab;
                else
                {
                    // bit "locally administered" do primeiro byte: indica MAC
                    // aleatório (celulares com Android/iOS recentes), que não
                    // revela o fabricante de verdade
                    int primeiro = Convert.ToInt32(d.MAC.Substring(0, 2), 16);
                    // The parse throws if the first two characters are not hex. For example "DA"
                    // gives 0xDA, which has the 0x02 bit set.
                    if ((primeiro & 0x02) != 0) d.Fabricante = "MAC aleatório (celular/notebook)";
                }
            }

            // identificação por nome, quando conhecido: uns fabricantes dão
            // sempre o mesmo prefixo na máquina (Brother "BRW", Epson "EPSON"...)
            string nome = (d.Nome ?? "").ToUpperInvariant();
            // Brother prefixes return at once and override even a MAC match.
            if (nome.StartsWith("BRW") || nome.StartsWith("BRN"))
            { d.Fabricante = "Brother (impressora)"; return; }
            // Windows default names count only when the MAC gave nothing, and they skip the Epson
            // and HP checks.
            if (nome.StartsWith("DESKTOP-") || nome.StartsWith("LAPTOP-")) {
                if (d.Fabricante == "") { d.Fabricante = "PC Windows"; return; }
            } else {
            if (nome.StartsWith("EPSON")) { d.Fabricante = "Epson (impressora)"; return; }
            // HP needs a name longer than "HP" and an empty result, so a MAC match or the
            // random-MAC label wins.
            if (nome.StartsWith("HP") && nome.Length > 2 && d.Fabricante == "")
                d.Fabricante = "HP";
            }
        }
    }
}
