/*
 * Presents the subscription offer: the price and machine count come from the server state, with
 * fixed defaults when it is missing, followed by a fixed benefits list and a trial note. One
 * button asks the manager for a subscribe URL and opens it in the browser. Another forces a server
 * check and closes the dialog only once billing exists and the status is Trial or Active.
 * Informational messages reuse the error helper on a separate block recoloured blue, so they never
 * overwrite real errors.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>
/// Tela de assinar / usar um código de liberação.
/// </summary>
public sealed class SubscribeWindow : Window
{
    public SubscribeWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Assinar o ObtaTec", 520);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Assinar o ObtaTec"));
        painel.Children.Add(Lic.Texto("Um plano só, com tudo liberado.", 13));

        // Preço por máquina, com o total das máquinas escolhidas.
        decimal preco = lm.State is { Price: > 0 } st ? st.Price : 89.90m;
        // A missing state or a zero contracted count both show 1 machine.
        int maquinas = Math.Max(1, lm.State?.MachinesContracted ?? 1);
        var linha = new TextBlock { Margin = new Thickness(0, 4, 0, 4) };
        linha.Inlines.Add(new Run(preco.ToString("C", new CultureInfo("pt-BR"))) { FontSize = 26, FontWeight = FontWeights.Bold });
        // The plural suffix depends on the count: 1 gives "máquina", 2 gives "máquinas".
        linha.Inlines.Add(new Run($"  por mês · {maquinas} máquina{(maquinas == 1 ? "" : "s")}")
                          { FontSize = 13, Foreground = Paint.Muted });
        painel.Children.Add(linha);
        // Passing this check implies State is non-null, because a null State produces a null
        // string here.
        if (!string.IsNullOrWhiteSpace(lm.State?.PriceTable))
            painel.Children.Add(Lic.Texto(lm.State!.PriceTable + ". A quantidade de computadores você escolhe na próxima página.", 12));

        foreach (var item in new[]
        {
            "Impressão em lote sem limite de arquivos",
            "Perfis de impressão, divisão entre impressoras e leitura das fichas",
            "Atualizações e suporte pelo WhatsApp",
            "Mude a quantidade de máquinas ou cancele quando quiser, em Minha conta no site",
        })
        {
            var l = new TextBlock { FontSize = 13, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            l.Inlines.Add(new Run("✓  ") { Foreground = Lic.Verde, FontWeight = FontWeights.Bold });
            l.Inlines.Add(new Run(item));
            painel.Children.Add(l);
        }
        // With a null payload, the interpolated date is empty.
        if (lm.Status == LicenseStatus.Trial)
            painel.Children.Add(Lic.Texto($"Você está no teste grátis: a primeira cobrança só acontece quando ele terminar, em {lm.Payload?.PaidUntilDate:dd/MM/yyyy}.",
                12.5, Paint.Blue));
        painel.Children.Add(Lic.Texto("O pagamento é feito no site do Mercado Pago, que abre no navegador. " +
            "Os dados do cartão ficam com o Mercado Pago; o ObtaTec não vê nem guarda.", 12));

        // Separate blocks keep the blue informational text apart from the error text.
        var info = Lic.Erro();
        var erro = Lic.Erro();
        painel.Children.Add(info);
        painel.Children.Add(erro);

        var btnAgora = Lic.Botao("Agora não", null, (_, _) => Close());
        var btnJa = Lic.Botao("Já paguei, verificar");
        btnJa.Click += async (_, _) =>
        {
            bool falouComServidor = false;
            // Returns early on either failure path: Tentar returning false, or the check reporting
            // that the server was not reached.
            if (!await Lic.Tentar(this, erro, async () => falouComServidor = await lm.CheckAsync(true)))
                return;
            if (!falouComServidor)
            {
                Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet.");
                return;
            }
            // Payment counts as confirmed only when a billing method exists and the status is
            // Trial or Active. Billing alone, with another status, keeps the dialog open with the
            // waiting message.
            bool pago = Lic.TemCobranca(lm.State?.Subscription)
                      && lm.Status is LicenseStatus.Trial or LicenseStatus.Active;
            if (pago)
            {
                MessageBox.Show(this, "Pagamento confirmado. Obrigado!", "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            else
            {
                info.Foreground = Lic.AzulEscuro;
                info.Background = Lic.FundoAzul;
                Lic.MostrarErro(info, "O Mercado Pago ainda não confirmou o pagamento. Pode levar alguns minutos; o programa libera sozinho quando chegar.");
            }
        };
        var btnAssinar = Lic.Botao("Assinar com Mercado Pago", "AccentButton");
        btnAssinar.Click += async (_, _) =>
        {
            string url = "";
            // The browser opens only when the URL request succeeds. The follow-up hint then points
            // the user to the verify button.
            if (!await Lic.Tentar(this, erro, async () => url = await lm.GetSubscribeUrlAsync()))
                return;
            Lic.Abrir(url);
            info.Foreground = Lic.AzulEscuro;
            info.Background = Lic.FundoAzul;
            Lic.MostrarErro(info, "Abrimos a página de assinatura no navegador. Depois de pagar, volte aqui e clique em \"Já paguei, verificar\".");
        };
        // The footer holds, in order: dismiss, verify and subscribe.
        painel.Children.Add(Lic.Rodape(btnAgora, btnJa, btnAssinar));
        Content = painel;
    }
}
