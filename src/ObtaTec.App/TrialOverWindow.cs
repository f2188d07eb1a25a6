/*
 * Builds the modal dialog shown when printing is blocked after the trial, with three exits: a
 * payment dialog, a server re-check and a link that only closes. The payment path and the re-check
 * both read the shared LicenseManager afterwards, and close with DialogResult true only when
 * CanPrint has become true. Failures from the re-check appear in one error block placed above the
 * buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>
/// O teste de 7 dias acabou. Não trava: avisa, guarda a conta e dá o caminho do pagamento.
/// </summary>
public sealed class TrialOverWindow : Window
{
    public TrialOverWindow(LicenseManager lm)
    {
        Lic.Janela(this, "ObtaTec", 520);

        var s = new StackPanel { Margin = new Thickness(24) };

        var icone = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
            Background = Lic.FundoAmbar, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12)
        };
        icone.Child = new TextBlock { Text = "⏱", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        s.Children.Add(icone);

        s.Children.Add(Lic.Titulo("O período de teste já expirou"));
        s.Children.Add(Lic.Texto("Sua conta foi criada e os seus dados estão salvos. O que falta é o pagamento: este computador já usou os dias grátis dele.", 13));
        s.Children.Add(Lic.Texto("Sua lista de arquivos, as fichas e os perfis continuam aqui. Só a impressão fica parada até assinar.", 12.5));

        var erro = Lic.Erro();
        s.Children.Add(erro);

        var pagar = Lic.Botao("Efetuar o pagamento", "AccentButton", (_, _) =>
        {
            var w = new SubscribeWindow(lm) { Owner = this };
            w.ShowDialog();
            // SubscribeWindow's own result is ignored. Success is judged only by lm.CanPrint after
            // that dialog returns, so leaving it without paying keeps this window open.
            if (lm.CanPrint) { DialogResult = true; Close(); }
        });
        pagar.Margin = new Thickness(0, 16, 0, 0);
        pagar.HorizontalAlignment = HorizontalAlignment.Stretch;
        pagar.FontWeight = FontWeights.SemiBold;
        s.Children.Add(pagar);

        var ja = Lic.Botao("Já paguei, verificar");
        ja.Margin = new Thickness(0, 8, 0, 0);
        ja.HorizontalAlignment = HorizontalAlignment.Stretch;
        ja.Click += async (_, _) =>
        {
            // Set inside the lambda, falou records whether the server answered, which is kept
            // apart from whether Lic.Tentar reported success.
            bool falou = false;
            if (await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true)))
            {
                // When Lic.Tentar returns true there are three outcomes: no server answer gives a
                // connection message; an answer with CanPrint true confirms and closes with true;
                // an answer that still blocks printing shows lm.Message.
                if (!falou) Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet.");
                else if (lm.CanPrint)
                {
                    MessageBox.Show(this, "Tudo certo, impressão liberada.", "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true; Close();
                }
                else Lic.MostrarErro(erro, lm.Message);
            }
        };
        s.Children.Add(ja);

        // This link leaves DialogResult unset, so a caller using ShowDialog receives false.
        s.Children.Add(Lic.Link("Agora não, só quero ver o programa", Close));

        Content = s;
        // Focus is requested on Loaded, once the button is in the displayed tree, putting the
        // payment action first.
        Loaded += (_, _) => pagar.Focus();
    }
}
