/*
 * Builds a modal confirmation window from a ConfirmPrintRequest and turns its result into a bool.
 * The private constructor stacks the headline, a two-column grid of label and value rows, a
 * scrolling list of details and amber warnings, an optional acknowledgement checkbox and a footer
 * with Cancelar and Imprimir. Confirm sets the owner, shows the window modally and returns true
 * only when DialogResult was set to true. When the request has acknowledgement text, the print
 * button stays disabled until that box is ticked.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaTec.App;

/// <summary>
/// A última conferência antes da fila: o que vai sair, em quais impressoras, os avisos
/// e a caixa de "conferi" que libera o botão de imprimir.
/// </summary>
public sealed class ConfirmPrintDialog : Window
{
    /// <summary>Mostra o pedido de confirmação. True quando a pessoa mandou imprimir.</summary>
    public static bool Confirm(Window owner, ConfirmPrintRequest req) =>
        new ConfirmPrintDialog(req) { Owner = owner }.ShowDialog() == true;

    private ConfirmPrintDialog(ConfirmPrintRequest req)
    {
        Lic.Janela(this, "Confirmar impressão", 520);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo(req.Headline));

        var grade = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        // Each pair gets its own Auto-height row. r is read before the row definition is added, so
        // it is the zero-based index of the new row. For example, the third pair lands in row 2.
        foreach (var (rotulo, valor) in req.Rows)
        {
            int r = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rot = new TextBlock { Text = rotulo, Foreground = Paint.Muted, Margin = new Thickness(0, 4, 8, 4) };
            var val = AccountWindow.Valor(valor);
            val.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(rot, r);
            Grid.SetRow(val, r);
            Grid.SetColumn(val, 1);
            grade.Children.Add(rot);
            grade.Children.Add(val);
        }
        painel.Children.Add(grade);

        // Detalhes e avisos rolam: num lote grande a caixa de "conferi" e o botão ficariam fora da tela.
        var lista = new StackPanel();
        // MaxHeight caps the scrolling area at 380, so a long list scrolls instead of pushing the
        // checkbox and the buttons off screen.
        painel.Children.Add(new ScrollViewer { Content = lista, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        foreach (var detalhe in req.Details)
            lista.Children.Add(Lic.Texto("•  " + detalhe, 12.5));

        foreach (var aviso in req.Warnings)
            lista.Children.Add(new TextBlock
            {
                Text = aviso, Foreground = Lic.Ambar, Background = Lic.FundoAmbar,
                Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
            });

        // Setting DialogResult to true closes the window and makes Confirm return true. Any other
        // way of closing gives false.
        var imprimir = Lic.Botao("Imprimir", "PrimaryButton", (_, _) => DialogResult = true);
        // With empty or whitespace acknowledgement text, no checkbox is added and the print button
        // starts enabled.
        if (!string.IsNullOrWhiteSpace(req.Acknowledgement))
        {
            var conferi = new CheckBox
            {
                Content = new TextBlock { Text = req.Acknowledgement, TextWrapping = TextWrapping.Wrap },
                Margin = new Thickness(0, 14, 0, 0), FontSize = 13,
            };
            // The button follows the box both ways: unticking it disables printing again, so the
            // box must still be ticked at the moment of pressing.
            imprimir.IsEnabled = false;
            conferi.Checked += (_, _) => imprimir.IsEnabled = true;
            conferi.Unchecked += (_, _) => imprimir.IsEnabled = false;
            painel.Children.Add(conferi);
        }
        // As the default button, Imprimir answers Enter. While it is disabled it does not react.
        imprimir.IsDefault = true;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        // IsCancel lets Escape close the window as a cancel, which makes Confirm return false.
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, imprimir));
        Content = painel;
    }
}
