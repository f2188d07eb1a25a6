/*
 * Shows a modal preview of the requests about to be imported: one card per ImportRow in a
 * scrolling list, the totals, an optional amber finishing note, and a checkbox for applying the
 * request sheets. Importar copies the checkbox state into AplicarFichas and closes with
 * DialogResult true. AplicarFichas is meaningful only after that true result. The window only
 * displays the rows and never changes them.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaTec.App;

/// <summary>
/// O que vai entrar na lista antes de entrar: cada pedido achado, a configuração que a ficha
/// manda, a conferência dos arquivos e o acabamento. A pessoa escolhe se as fichas valem.
/// </summary>
public sealed class ImportPreviewWindow : Window
{
    /// <summary>A pessoa quer que as fichas configurem os arquivos.</summary>
    public bool AplicarFichas { get; private set; }

    public ImportPreviewWindow(List<ImportRow> pedidos, string notaDeAcabamento, bool lerFichas)
    {
        Lic.Janela(this, "Importar pedidos", 640);
        var painel = new StackPanel { Margin = new Thickness(24) };
        // This is the total of files over all requests. It drives the count text and whether
        // Importar can be pressed.
        int arquivos = pedidos.Sum(p => p.Files);
        // The singular text is used only for exactly one request. Zero reads "0 pedidos
        // encontrados".
        painel.Children.Add(Lic.Titulo(pedidos.Count == 1 ? "1 pedido encontrado" : $"{pedidos.Count} pedidos encontrados"));
        painel.Children.Add(Lic.Texto(arquivos == 1 ? "1 arquivo" : $"{arquivos} arquivos", 13));

        var lista = new StackPanel();
        foreach (var p in pedidos)
            lista.Children.Add(Cartao(p));
        painel.Children.Add(new ScrollViewer
        {
            Content = lista, MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        if (!string.IsNullOrWhiteSpace(notaDeAcabamento))
            painel.Children.Add(new TextBlock
            {
                Text = notaDeAcabamento, Foreground = Lic.Ambar, Background = Lic.FundoAmbar,
                Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
            });

        // The checkbox is enabled only when at least one request has a sheet. It starts ticked
        // only if, in addition, lerFichas is true. With no sheets it stays unticked and greyed
        // out, so AplicarFichas ends false.
        bool temFicha = pedidos.Any(p => p.HasSheet);
        var aplicar = new CheckBox
        {
            Content = "Aplicar as fichas (cópias, cor, lado, papel e bandeja)",
            IsChecked = temFicha && lerFichas, IsEnabled = temFicha, FontSize = 13, Margin = new Thickness(0, 12, 0, 0),
        };
        painel.Children.Add(aplicar);

        var importar = Lic.Botao("Importar", "PrimaryButton", (_, _) =>
        {
            AplicarFichas = aplicar.IsChecked == true;
            DialogResult = true;
        });
        importar.IsDefault = true;
        // With zero files in total, importing is blocked. Cancelar still closes the window.
        importar.IsEnabled = arquivos > 0;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, importar));
        Content = painel;
    }

    /// <summary>
    /// Builds one request card: the title, the file count with the sheet flag, the configuration
    /// text, the conference line, the missing names and a collapsible list of file names.
    /// </summary>
    private static Border Cartao(ImportRow p)
    {
        var miolo = new StackPanel();
        var cabeca = new TextBlock { Text = p.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        miolo.Children.Add(cabeca);
        miolo.Children.Add(Lic.Texto((p.Files == 1 ? "1 arquivo" : $"{p.Files} arquivos")
                                     + (p.HasSheet ? "  ·  com ficha" : "  ·  sem ficha"), 12));
        miolo.Children.Add(Lic.Texto(p.Config, 12.5, Lic.AzulEscuro));

        // A conference text becomes a badge, amber when Warning is set and green otherwise, with
        // the detail appended in parentheses. For example, "falta 1 arquivo" with detail "a.pdf"
        // reads "falta 1 arquivo  (a.pdf)". A detail without a conference text is shown as plain
        // small text.
        if (!string.IsNullOrWhiteSpace(p.Conference))
        {
            var texto = p.Conference + (string.IsNullOrWhiteSpace(p.ConferenceDetail) ? "" : "  (" + p.ConferenceDetail + ")");
            miolo.Children.Add(Lic.Selo(texto, p.Warning ? Lic.FundoAmbar : Lic.FundoVerde, p.Warning ? Lic.Ambar : Lic.Verde));
        }
        else if (!string.IsNullOrWhiteSpace(p.ConferenceDetail))
            miolo.Children.Add(Lic.Texto(p.ConferenceDetail, 12));

        // Names listed in the sheet but absent from the folder are joined with commas in red.
        if (p.MissingNames.Count > 0)
            miolo.Children.Add(Lic.Texto("Não estão na pasta: " + string.Join(", ", p.MissingNames), 12, Lic.Vermelho));

        // File names sit inside a collapsed Expander, so a request with many files does not
        // stretch its card.
        if (p.FileNames.Count > 0)
            miolo.Children.Add(new Expander
            {
                Header = "Arquivos", Margin = new Thickness(0, 6, 0, 0),
                Content = Lic.Texto(string.Join("\n", p.FileNames), 12),
            });

        // Lic.Cartao receives the same Warning flag as the badge, so a card's frame matches its
        // badge color.
        var cartao = Lic.Cartao(miolo, p.Warning);
        cartao.Margin = new Thickness(0, 0, 0, 8);
        cartao.Padding = new Thickness(12);
        return cartao;
    }
}
