/*
 * Guides a machine through activation without a connection: it shows this machine's code in
 * numbered steps, then accepts either a typed release code or a licence file. Both paths hand the
 * input to the LicenseManager, which returns an error message on failure. On success, Sucesso
 * reports the new limit and closes the dialog with a true result, while Voltar closes it with
 * false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>
/// Ativar sem internet: mostra o código desta máquina com o passo a passo, aceita o código de
/// liberação que o site entrega e o arquivo de licença para abrir.
/// </summary>
public sealed class OfflineWindow : Window
{
    public OfflineWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Ativar sem internet", 560);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Ativar sem internet"));
        painel.Children.Add(Lic.Texto("Para máquinas que não ficam conectadas. Faça isto uma vez por mês.", 13));

        // Builds one step line, with the number as a bold blue run followed by the plain text.
        TextBlock Passo(int n, string texto)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 10, 0, 4) };
            tb.Inlines.Add(new Run($"{n}.  ") { FontWeight = FontWeights.Bold, Foreground = Paint.Blue });
            tb.Inlines.Add(new Run(texto));
            return tb;
        }

        painel.Children.Add(Passo(1, "No celular, abra licencas.example/ativar.php e entre com o e-mail da assinatura."));
        painel.Children.Add(Passo(2, "Digite lá o código desta máquina:"));
        // Read-only, so the code can be selected and copied but not changed.
        var codigo = new TextBox
        {
            Text = lm.MachineCode,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Lic.AzulEscuro,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(243, 246, 250)),
            BorderBrush = Paint.Line,
        };
        painel.Children.Add(codigo);

        painel.Children.Add(Passo(3, "O site mostra o código de liberação. Digite aqui:"));
        // Upper casing turns typed letters into capitals before ApplyOfflineCode sees the text.
        var liberacao = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
            Height = 36,
            CharacterCasing = CharacterCasing.Upper,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
        };
        painel.Children.Add(liberacao);
        painel.Children.Add(Lic.Texto("Vale até o fim do mês pago mais os dias de carência. " +
            "Na primeira vez numa máquina que nunca foi ativada, o site entrega um arquivo de licença em vez do código.",
            12));

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var btnArquivo = Lic.Botao("Abrir arquivo de licença...");
        btnArquivo.Margin = new Thickness(0);
        btnArquivo.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Licença do ObtaTec (*.lic)|*.lic|Todos os arquivos|*.*",
                Title = "Arquivo de licença",
            };
            // Cancelling the file picker leaves everything unchanged.
            if (dlg.ShowDialog(this) != true) return;
            if (lm.ImportFile(dlg.FileName, out var erroMsg)) Sucesso(lm);
            else Lic.MostrarErro(erro, erroMsg);
        };
        // Assigning DialogResult closes the modal window and returns false to the caller.
        var btnVoltar = Lic.Botao("Voltar", null, (_, _) => DialogResult = false);
        var btnAtiv = Lic.Botao("Ativar", "PrimaryButton", (_, _) =>
        {
            // The raw text is passed as typed. Any rejection message from the manager goes to the
            // error block and the window stays open.
            if (lm.ApplyOfflineCode(liberacao.Text, out var erroMsg)) Sucesso(lm);
            else Lic.MostrarErro(erro, erroMsg);
        });

        var fundo = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(btnArquivo, Dock.Left);
        fundo.Children.Add(btnArquivo);
        var direita = Lic.Rodape(btnVoltar, btnAtiv);
        direita.Margin = new Thickness(0);
        fundo.Children.Add(direita);
        painel.Children.Add(fundo);
        Content = painel;

        // Focus is moved once the window has loaded, so the release code can be typed immediately.
        Loaded += (_, _) => liberacao.Focus();
    }

    /// <summary>
    /// The limit is read after the import or code has been applied, so the message shows the new
    /// date. Setting DialogResult to true then closes the dialog.
    /// </summary>
    private void Sucesso(LicenseManager lm)
    {
        MessageBox.Show(this, $"Máquina liberada até {lm.Limit:dd/MM/yyyy}.", "ObtaTec",
            MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }
}
