/*
 * Shows the application settings as a form pre-filled from the AppSettings passed in. The form
 * writes back into that same object only when Salvar succeeds; Cancel leaves it unchanged. Salvar
 * first validates both colors and stops at the first invalid one with a message. It then copies
 * every field, trimming the text fields. The receipt-mode combo is enabled only while the receipt
 * checkbox is marked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Persistence;

namespace ObtaTec.App;

/// <summary>
/// Opções > Configurações: a gráfica (nome, cores, logo), a atualização, a folha do pedido
/// e o que a importação faz sozinha. Edita as configurações recebidas só ao salvar.
/// </summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(AppSettings settings)
    {
        Lic.Janela(this, "Configurações", 560);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Configurações"));

        painel.Children.Add(Lic.Rotulo("NOME DA GRÁFICA (vai na capa e na folha do pedido)"));
        var empresa = Lic.Caixa(settings.CompanyName);
        painel.Children.Add(empresa);

        var corPrincipal = Lic.Caixa(settings.PrimaryColorHex);
        var corDestaque = Lic.Caixa(settings.AccentColorHex);
        painel.Children.Add(Lic.Par(Lic.Rotulo("COR PRINCIPAL (#RRGGBB)"), corPrincipal,
                                    Lic.Rotulo("COR DE DESTAQUE (#RRGGBB)"), corDestaque));

        painel.Children.Add(Lic.Rotulo("LOGO (opcional)"));
        var logo = Lic.Caixa(settings.LogoPath ?? "");
        var procurar = Lic.Botao("Procurar...", null, (_, _) =>
        {
            var dlg = new OpenFileDialog { Title = "Logo da gráfica", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp|Todos os arquivos|*.*" };
            // ShowDialog returns true only when a file was picked; cancelling leaves the typed
            // path as it was.
            if (dlg.ShowDialog(this) == true) logo.Text = dlg.FileName;
        });
        var linhaLogo = new DockPanel();
        // The button is docked right, and the text box, added last, fills the remaining width.
        DockPanel.SetDock(procurar, Dock.Right);
        linhaLogo.Children.Add(procurar);
        linhaLogo.Children.Add(logo);
        painel.Children.Add(linhaLogo);

        painel.Children.Add(Lic.Rotulo("ENDEREÇO DA ATUALIZAÇÃO (versao.json)"));
        var feed = Lic.Caixa(settings.UpdateFeedUrl);
        painel.Children.Add(feed);
        var checar = Marca("Procurar atualização ao abrir o programa", settings.CheckUpdateOnStart);
        painel.Children.Add(checar);

        painel.Children.Add(Lic.Rotulo("FOLHA DO PEDIDO"));
        var recibo = Marca("Imprimir a folha do pedido", settings.PrintOrderReceipt);
        painel.Children.Add(recibo);
        var modo = new ComboBox
        {
            Height = 32, Margin = new Thickness(0, 4, 0, 0),
            ItemsSource = new List<ComboItem<OrderReceiptMode>>
            {
                ComboItem.Of("A cada pedido que terminar", OrderReceiptMode.PorPedido),
                ComboItem.Of("A cada arquivo que terminar", OrderReceiptMode.PorArquivo),
            },
        };
        // Selects the option matching the saved mode.
        modo.SelectedItem = ((IEnumerable<ComboItem<OrderReceiptMode>>)modo.ItemsSource)
            .FirstOrDefault(i => i.Value == settings.OrderReceiptMode);
        // If the saved value matches no option, the first one is selected so the combo never
        // starts empty.
        if (modo.SelectedIndex < 0) modo.SelectedIndex = 0;
        // The initial state mirrors the saved flag; the Checked and Unchecked handlers then keep
        // it in step with the checkbox.
        modo.IsEnabled = settings.PrintOrderReceipt;
        recibo.Checked += (_, _) => modo.IsEnabled = true;
        recibo.Unchecked += (_, _) => modo.IsEnabled = false;
        painel.Children.Add(modo);

        painel.Children.Add(Lic.Rotulo("AO IMPORTAR"));
        var analisarCor = Marca("Ver quais páginas têm cor", settings.AnalyzeColorOnImport);
        var rotear = Marca("Escolher a impressora pelas regras", settings.ApplyRoutingOnImport);
        var lerFichas = Marca("Ler as fichas dos pedidos", settings.ReadSheetsOnImport);
        painel.Children.Add(analisarCor);
        painel.Children.Add(rotear);
        painel.Children.Add(lerFichas);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            // Both colors are checked before any field is written, so an invalid color leaves
            // every setting unchanged.
            foreach (var cor in new[] { corPrincipal, corDestaque })
                if (!CorValida(cor.Text.Trim()))
                {
                    Lic.MostrarErro(erro, $"\"{cor.Text}\" não é uma cor. Use o formato #RRGGBB, por exemplo #0D47A1.");
                    return;
                }
            settings.CompanyName = empresa.Text.Trim();
            settings.PrimaryColorHex = corPrincipal.Text.Trim();
            settings.AccentColorHex = corDestaque.Text.Trim();
            // A blank logo is stored as null rather than as an empty or whitespace string.
            settings.LogoPath = string.IsNullOrWhiteSpace(logo.Text) ? null : logo.Text.Trim();
            settings.UpdateFeedUrl = feed.Text.Trim();
            settings.CheckUpdateOnStart = checar.IsChecked == true;
            settings.PrintOrderReceipt = recibo.IsChecked == true;
            // The mode is saved even when the receipt is turned off, so the choice is kept for
            // when it is turned back on.
            if (modo.SelectedItem is ComboItem<OrderReceiptMode> m) settings.OrderReceiptMode = m.Value;
            settings.AnalyzeColorOnImport = analisarCor.IsChecked == true;
            settings.ApplyRoutingOnImport = rotear.IsChecked == true;
            settings.ReadSheetsOnImport = lerFichas.IsChecked == true;
            DialogResult = true;
        });
        salvar.IsDefault = true;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, salvar));
        Content = painel;
    }

    /// <summary>
    /// A checkbox with the dialog's shared font and spacing, pre-marked from the saved flag.
    /// </summary>
    private static CheckBox Marca(string texto, bool marcada) =>
        new() { Content = texto, IsChecked = marcada, FontSize = 13, Margin = new Thickness(0, 4, 0, 2) };

    /// <summary>
    /// Requires a leading '#' and then asks the WPF ColorConverter to parse the text. Example:
    /// "#0D47A1" passes, while "0D47A1" fails at the first check. The converter also accepts other
    /// hex lengths, such as "#FFF" or "#AARRGGBB".
    /// </summary>
    private static bool CorValida(string hex)
    {
        if (!hex.StartsWith('#')) return false;
        try { ColorConverter.ConvertFromString(hex); return true; }
        catch (FormatException) { return false; }
    }
}
