/*
 * Builds the subscription summary dialog from the LicenseManager's payload, server state and
 * status, then offers actions that change that state. Rows are added one at a time to a two-column
 * grid through a local helper, and most rows appear only when a payload exists. The buttons unlink
 * this machine, re-check with the server and reopen the dialog, open the account page or the
 * subscription dialog, and open offline activation. The Unlinked property reports to the caller,
 * after the dialog closes, whether this machine released its seat.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>
/// Minha assinatura: plano, prazo, máquinas, status, contato e inscrição.
/// </summary>
public sealed class AccountWindow : Window
{
    /// <summary>
    /// Set to true only after a confirmed, successful unlink, or copied from the reopened dialog,
    /// so the caller can read it after ShowDialog returns.
    /// </summary>
    public bool Unlinked { get; private set; }

    public AccountWindow(LicenseManager lm)
    {
        Lic.Janela(this, "Minha assinatura", 580);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Minha assinatura"));

        var payload = lm.Payload;
        var st = lm.State;
        var grade = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        // Each call adds one auto-height row: the label goes in the 170-unit column 0 and the
        // value in column 1. The row index is read before the definition is added, so the third
        // call gets r = 2.
        void Linha(string rotulo, UIElement valor)
        {
            int r = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rot = new TextBlock { Text = rotulo, Foreground = Paint.Muted, Margin = new Thickness(0, 5, 8, 5) };
            Grid.SetRow(rot, r);
            if (valor is FrameworkElement fe) fe.Margin = new Thickness(0, 5, 0, 5);
            Grid.SetRow(valor, r);
            Grid.SetColumn(valor, 1);
            grade.Children.Add(rot);
            grade.Children.Add(valor);
        }

        var (bg, fg) = Lic.CoresDoSelo(lm.Status);
        Linha("Situação", Lic.Selo(Lic.SeloTexto(lm.Status), bg, fg));
        // Without a payload, only the status badge row is shown.
        if (payload != null)
        {
            Linha("Gráfica", Valor(payload.Company + " · " + Lic.Cnpj(payload.Cnpj)));
            if (st != null)
                Linha("Conta no site", Valor(st.Email));
            Linha(payload.Status == "teste" ? "Teste grátis até" : "Pago até", Valor(payload.PaidUntilDate.ToString("dd/MM/yyyy")));
            // The monthly value is hidden for a zero price and for lifetime licences. The count
            // never shows below 1, so a price of 89.90 with MachinesContracted 0 reads "R$ 89,90 ·
            // 1 máquina(s)".
            if (st != null && st.Price > 0 && st.Subscription != "vitalicia")
                Linha("Valor mensal", Valor(st.Price.ToString("C", new CultureInfo("pt-BR")) + $" · {Math.Max(1, st.MachinesContracted)} máquina(s)"));
            // A null state yields a null subscription and falls to the last arm. The card arm
            // appends the last four digits only when they are present.
            string cobr = st?.Subscription switch
            {
                "vitalicia" => "licença vitalícia, sem mensalidade",
                "authorized" => "todo mês no cartão" + (!string.IsNullOrEmpty(st.CardLast4) ? " final " + st.CardLast4 : ""),
                "pix" => "por PIX, um mês de cada vez",
                "boleto" => "por boleto, um mês de cada vez",
                _ => "ainda não assinou",
            };
            Linha("Cobrança", Valor(cobr));
            // Without server state, the used-machine count is shown as 1.
            Linha("Esta máquina", Valor($"{MachineIdentity.Name} · {lm.MachineCode}  ({st?.MachinesUsed ?? 1} de {payload.MachineLimit} máquina(s))"));
            // The offline deadline is appended only while CanPrint is true.
            Linha("Última conferência", Valor((st?.LastOnlineUtc is { } luo
                ? luo.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : "nunca") + (lm.CanPrint ? $"  (funciona sem internet até {lm.Limit:dd/MM/yyyy})" : "")));
        }
        painel.Children.Add(grade);

        var msg = Lic.Texto(lm.Message, 12.5);
        msg.Margin = new Thickness(0, 10, 0, 0);
        painel.Children.Add(msg);
        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var btnTrocar = Lic.Botao("Trocar de máquina");
        btnTrocar.Margin = new Thickness(0);
        btnTrocar.Click += async (_, _) =>
        {
            if (MessageBox.Show(this,
                "Esta máquina vai deixar de usar a assinatura, e ela fica livre para ser ativada em outro computador.\n\n" +
                "Continuar?",
                "Trocar de máquina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The dialog closes and Unlinked is set only when Tentar reports success. A declined
            // confirmation or a failure leaves the window open.
            if (await Lic.Tentar(this, erro, lm.UnlinkAsync))
            {
                Unlinked = true;
                Close();
            }
        };
        var btnCheck = Lic.Botao("Verificar agora");
        btnCheck.Click += async (_, _) =>
        {
            bool falou = false;
            // There are two failure paths: Tentar returning false, or CheckAsync returning false,
            // which is taken to mean the server was not reached.
            if (!await Lic.Tentar(this, erro, async () => falou = await lm.CheckAsync(true)))
                return;
            if (!falou)
            {
                Lic.MostrarErro(erro, "Não consegui falar com o servidor. Confira a internet.");
                return;
            }
            // Reabre refletindo o novo estado.
            var nova = new AccountWindow(lm) { Owner = this.Owner };
            Close();
            nova.ShowDialog();
            Unlinked = nova.Unlinked;
        };
        var btnGerar = Lic.Botao("Minha conta no site", "PrimaryButton");
        btnGerar.Click += async (_, _) =>
        {
            string url = "";
            if (await Lic.Tentar(this, erro, async () => url = await lm.GetAccountUrlAsync()))
                Lic.Abrir(url);
        };
        // When billing already exists, the main button opens the account page. Otherwise it opens
        // the subscription dialog modally.
        var btnPrincipal = Lic.TemCobranca(lm.State?.Subscription)
            ? btnGerar                                        // já assina: trocar de plano fica no site
            : Lic.Botao("Assinar agora", "AccentButton", (_, _) => new SubscribeWindow(lm) { Owner = this }.ShowDialog());
        var btnFechar = Lic.Botao("Fechar", null, (_, _) => Close());

        // The unlink button is docked left, and the right-hand button group, as the last child,
        // fills the remaining width.
        var fundo = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(btnTrocar, Dock.Left);
        fundo.Children.Add(btnTrocar);
        var direita = Lic.Rodape(btnCheck, btnPrincipal, btnFechar);
        direita.Margin = new Thickness(0);
        fundo.Children.Add(direita);
        painel.Children.Add(fundo);

        painel.Children.Add(Lic.Link("Ativar sem internet (código ou arquivo de licença)",
            () => new OfflineWindow(lm) { Owner = this }.ShowDialog()));

        // The account-page link is added only when the main button does not already open that
        // page. Its handler catches exceptions itself and shows the message in the error block.
        if (!Lic.TemCobranca(lm.State?.Subscription))
            painel.Children.Add(Lic.Link("Minha conta no site (máquinas conectadas)", async () =>
            {
                try { Lic.Abrir(await lm.GetAccountUrlAsync()); }
                catch (Exception ex) { Lic.MostrarErro(erro, ex.Message); }
            }));
        Content = painel;
    }

    /// <summary>
    /// Shared value cell: semibold text that wraps within column 1.
    /// </summary>
    internal static TextBlock Valor(string texto) => new() { Text = texto, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
}
