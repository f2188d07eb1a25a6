/*
 * Builds in code the dialog shown when printing is blocked, picking its title, text and actions
 * from the license manager's status. Under NotConfigured it shows only the message and a close
 * link. For other statuses, the offline activation, verify and pay actions each act on the same
 * manager and close the dialog once it reports that printing is allowed.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>Diálogo exibido quando a impressão está bloqueada.</summary>
public sealed class BlockedWindow : Window
{
    public BlockedWindow(LicenseManager lm)
    {
        Lic.Janela(this, "ObtaTec", 540);

        var panel = new StackPanel { Margin = new Thickness(24) };

        panel.Children.Add(new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23), Background = Lic.FundoVermelho,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock
            {
                Text = "🔒", FontSize = 20,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        });

        // Only NotConfigured and ClockError get their own titles; every other status, PaymentDue
        // included, gets the generic one.
        var titulo = lm.Status switch
        {
            LicenseStatus.NotConfigured => "Licença não configurada",
            LicenseStatus.ClockError => "Confira o relógio do computador",
            _ => "A impressão está bloqueada",
        };
        panel.Children.Add(Lic.Titulo(titulo));
        panel.Children.Add(Lic.Texto(lm.Message));
        if (lm.Status == LicenseStatus.PaymentDue)
            panel.Children.Add(Lic.Texto("Seus arquivos, fichas e perfis continuam aqui; só a impressão fica parada até regularizar.", 12.5));

        // This error block is the one the verify handler later uses to show failures.
        var erro = Lic.Erro();
        panel.Children.Add(erro);

        if (lm.Status != LicenseStatus.NotConfigured)
        {
            var btnManual = Lic.Botao("Ativar sem internet", onClick: (_, _) =>
            {
                var w = new OfflineWindow(lm) { Owner = this };
                // The dialog closes only when the offline window returns true and the manager now
                // allows printing.
                if (w.ShowDialog() == true && lm.CanPrint) Close();
            });
            btnManual.Margin = new Thickness(0);

            var btnVerificar = Lic.Botao(lm.Status == LicenseStatus.ClockError
                ? "Verificar agora" : "Já paguei, verificar");
            btnVerificar.Click += async (_, _) =>
            {
                // The lambda given to Lic.Tentar sets this, and it is read only when Tentar
                // returns true.
                bool falou = false;
                if (await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true)))
                {
                    // Three outcomes: the server was not reached, printing is now allowed, or it
                    // is still blocked and the manager's message is shown.
                    if (!falou) Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet.");
                    else if (lm.CanPrint) { MessageBox.Show(this, "Tudo certo, impressão liberada.", "ObtaTec"); Close(); }
                    else Lic.MostrarErro(erro, lm.Message);
                }
            };

            var btnPagar = Lic.Botao("Pagar com Mercado Pago", "AccentButton", onClick: (_, _) =>
            {
                // The result of ShowDialog is ignored, so only CanPrint decides whether to close.
                new SubscribeWindow(lm) { Owner = this }.ShowDialog();
                if (lm.CanPrint) Close();
            });

            var dock = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(btnManual, System.Windows.Controls.Dock.Left);
            dock.Children.Add(btnManual);
            // Under ClockError the footer holds just the verify button, with no pay button.
            var rodape = lm.Status == LicenseStatus.ClockError
                ? Lic.Rodape(btnVerificar)
                : Lic.Rodape(btnVerificar, btnPagar);
            rodape.Margin = new Thickness(0);
            dock.Children.Add(rodape);
            panel.Children.Add(dock);
        }

        // Closing here leaves the license state unchanged.
        panel.Children.Add(Lic.Link("Fechar e só consultar a lista", Close));
        Content = panel;
    }
}
