using System.Drawing.Printing;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Instructions;

/// <summary>
/// Ponte entre a leitura do PDF e as configurações da impressora. Pega o que a ficha
/// pediu e troca o que estiver diferente. O que foi trocado vai para Changed e o que
/// ainda precisa ser resolvido à mão vai para Pending.
///
/// Procura a bandeja pelo que a ficha pediu: a gramatura em g/m² e o nome do papel
/// ("Couchê", "Reciclado").
/// </summary>
public static class InstructionApplier
{
    public static ApplyResult Apply(DocumentItem item, OrderSheet sheet, TrayMap trays)
    {
        ApplyResult result = new();
        var p = item.Settings;

        // Null, zero and negative counts are all ignored, so only a positive count from the sheet
        // replaces the current one.
        if (sheet.Copies is > 0 && p.Copies != sheet.Copies.Value)
        {
            p.Copies = sheet.Copies.Value;
            result.Changed.Add($"Cópias: {p.Copies}");
        }

        if (sheet.Color.HasValue && p.ColorMode != sheet.Color.Value)
        {
            p.ColorMode = sheet.Color.Value;
            result.Changed.Add("Cor: " + (p.ColorMode == ColorMode.Grayscale ? "Tons de cinza" : "Colorido"));
        }

        // LIVRETO: liga a imposição de livreto
        if (sheet.Booklet == true && p.Imposition != ImpositionMode.SaddleStitchBooklet)
        {
            p.Imposition = ImpositionMode.SaddleStitchBooklet;
            result.Changed.Add("Livreto: Sim");
        }

        // LADO da impressão
        if (sheet.Duplex.HasValue && p.Duplex != sheet.Duplex.Value)
        {
            // Booklet is applied above this, so when the sheet asks for both, the imposition
            // already reads as booklet here and the duplex edge is stored for it.
            p.Duplex = sheet.Duplex.Value;
            // No livreto, a borda de frente e verso pedida fica guardada como a do livreto
            if (p.Imposition == ImpositionMode.SaddleStitchBooklet
                && sheet.Duplex.Value != Duplex.Simplex)
                p.BookletDuplex = sheet.Duplex.Value;
            result.Changed.Add("Lado da impressão: " + (p.Duplex switch
            {
                Duplex.Simplex => "Só Frente",
                Duplex.Vertical => "Frente e Verso - Borda Maior",
                Duplex.Horizontal => "Frente e Verso - Borda Menor",
                _ => p.Duplex.ToString()
            }));
        }

        // TAMANHO do papel
        if (!string.IsNullOrWhiteSpace(sheet.PaperSize) && p.PaperSize != sheet.PaperSize)
        {
            p.PaperSize = sheet.PaperSize;
            result.Changed.Add("Papel: " + p.PaperSize);
        }

        // PAPEL: acha a bandeja pelo que a ficha pediu
        if (sheet.PaperWeight.HasValue || !string.IsNullOrWhiteSpace(sheet.PaperName))
        {
            // With no paper name, the weight becomes the label, e.g. 90 gives "90g".
            string label = sheet.PaperName ?? sheet.PaperWeight + "g";
            if (string.IsNullOrWhiteSpace(p.PrinterName))
                result.Pending.Add("Escolha a impressora para achar a bandeja de " + label);
            else
            {
                string? tray = trays.Find(p.PrinterName, sheet.PaperWeight, sheet.PaperName);
                if (tray != null)
                {
                    // A matching tray that is already selected counts as neither changed nor
                    // pending.
                    if (p.PaperSource != tray)
                    {
                        p.PaperSource = tray;
                        result.Changed.Add($"Bandeja: {tray}   ({label})");
                    }
                }
                else
                    result.Pending.Add("Sem bandeja cadastrada para " + label);
            }
        }

        // Conflito do documento com ele mesmo: fica pendente, só resolve à mão
        foreach (string c in sheet.Conflicts)
            result.Pending.Add($"{c}: a ficha diz duas coisas diferentes");

        // Guarda o que foi trocado para as outras telas
        item.SheetChanges.Clear();
        // The list is replaced on every call, so running again with nothing to change leaves it
        // empty.
        item.SheetChanges.AddRange(result.Changed);

        // Raised on every call, even when nothing changed.
        item.RaiseSettingsChanged();
        return result;
    }
}
