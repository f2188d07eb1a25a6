/*
 * Edits the PrintProfile that new list entries start from, and writes into the given object only
 * when Salvar passes validation. Combos are filled with ComboItem lists and preselected by
 * comparing each item's Value with the profile's current value. They are read back through Valor,
 * which keeps the old value when nothing is selected. The printer list holds an empty "choose
 * later" entry plus the installed printer names. Color and side options come from PartPrintWindow
 * for the permission set returned by UserPermissions.Todas.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

/// <summary>
/// Opções > Modificar padrões: como os arquivos NOVOS nascem na lista (impressora, papel,
/// bandeja, cor, lado, encaixe, resolução e cópias). Passa para o perfil recebido ao salvar.
/// </summary>
public sealed class DefaultsWindow : Window
{
    public DefaultsWindow(PrintProfile padrao)
    {
        Lic.Janela(this, "Modificar padrões", 520);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Padrões dos arquivos novos"));
        painel.Children.Add(Lic.Texto("O que cada arquivo recebe ao entrar na lista. A ficha do pedido e as regras de impressora vêm por cima.", 12.5));

        // The empty string stands for "choose later". A saved printer that is no longer installed
        // is appended, so the combo can still show it selected instead of blank.
        var impressoras = new List<ComboItem<string>> { ComboItem.Of("escolher depois", "") };
        impressoras.AddRange(PrinterCatalog.ListPrinterNames().Select(p => ComboItem.Of(p, p)));
        if (!impressoras.Any(i => i.Value == padrao.PrinterName))
            impressoras.Add(ComboItem.Of(padrao.PrinterName, padrao.PrinterName));
        var impressora = Combo(impressoras, padrao.PrinterName);
        painel.Children.Add(Lic.Rotulo("IMPRESSORA"));
        painel.Children.Add(impressora);

        var papel = Lic.Caixa(padrao.PaperSize);
        var bandeja = Lic.Caixa(padrao.PaperSource);
        painel.Children.Add(Lic.Par(Lic.Rotulo("PAPEL (ex.: A4; vazio = padrão)"), papel, Lic.Rotulo("BANDEJA (vazio = automática)"), bandeja));

        var todas = UserPermissions.Todas();
        var cor = Combo(PartPrintWindow.Cores(todas), padrao.ColorMode);
        var lado = Combo(PartPrintWindow.Lados(todas), padrao.Duplex);
        painel.Children.Add(Lic.Par(Lic.Rotulo("COR"), cor, Lic.Rotulo("LADO"), lado));

        var encaixe = Combo(new List<ComboItem<ScaleMode>>
        {
            ComboItem.Of("Ajustar a folha", ScaleMode.FitToPage), ComboItem.Of("Reduzir se não couber", ScaleMode.ShrinkToFit),
            ComboItem.Of("Tamanho real", ScaleMode.ActualSize), ComboItem.Of("Personalizada (%)", ScaleMode.Custom),
        }, padrao.ScaleMode);
        // Only 150, 200, 300 and 600 dpi are offered. If the profile holds another value, Combo
        // finds no match and selects nothing. On save, Valor then keeps the stored value
        // unchanged.
        var dpi = Combo(ComboItem<int>.List(new[] { 150, 200, 300, 600 }).ToList(), padrao.RenderDpi);
        painel.Children.Add(Lic.Par(Lic.Rotulo("ENCAIXE"), encaixe, Lic.Rotulo("RESOLUÇÃO"), dpi));

        painel.Children.Add(Lic.Rotulo("CÓPIAS"));
        // A stored copy count below 1 is shown as 1. For example, 0 opens as "1".
        var copias = Lic.Caixa(Math.Max(1, padrao.Copies).ToString());
        painel.Children.Add(copias);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            // Copies are validated before any field is written, so an invalid count leaves the
            // whole profile untouched.
            if (!int.TryParse(copias.Text.Trim(), out var n) || n < 1) { Lic.MostrarErro(erro, "Cópias: digite um número a partir de 1."); return; }
            padrao.PrinterName = Valor(impressora, padrao.PrinterName);
            // Paper and tray are stored trimmed. Per the labels, an empty value means the
            // printer's default paper and an automatic tray.
            padrao.PaperSize = papel.Text.Trim();
            padrao.PaperSource = bandeja.Text.Trim();
            padrao.ColorMode = Valor(cor, padrao.ColorMode);
            padrao.Duplex = Valor(lado, padrao.Duplex);
            padrao.ScaleMode = Valor(encaixe, padrao.ScaleMode);
            padrao.RenderDpi = Valor(dpi, padrao.RenderDpi);
            padrao.Copies = n;
            DialogResult = true;
        });
        salvar.IsDefault = true;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, salvar));
        Content = painel;
    }

    /// <summary>
    /// Preselection uses EqualityComparer&lt;T&gt;.Default on Value, so printer names must match
    /// exactly, including case.
    /// </summary>
    private static ComboBox Combo<T>(List<ComboItem<T>> itens, T atual) => new()
    {
        Height = 32, ItemsSource = itens,
        SelectedItem = itens.FirstOrDefault(i => EqualityComparer<T>.Default.Equals(i.Value, atual)),
    };

    /// <summary>
    /// Falls back to the current value when nothing is selected or the selected item is not a
    /// ComboItem&lt;T&gt;.
    /// </summary>
    private static T Valor<T>(ComboBox cmb, T atual) => cmb.SelectedItem is ComboItem<T> i ? i.Value : atual;
}
