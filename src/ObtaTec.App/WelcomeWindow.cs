/*
 * Builds the first-run dialog with two cards side by side: one gathers registration data for
 * StartTrialAsync, the other takes e-mail and password for LoginAsync or opens OfflineWindow.
 * Every path that succeeds ends in Pronto, which checks the shared LicenseManager to decide
 * whether to close with DialogResult true and which message to show. The person/company choice
 * drives the document label, the company row and the document mask through atualizarTipo. Sair
 * closes with false, and an optional aviso appears in an error block above the cards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>
/// Aparece no primeiro uso: cria a conta de teste (7 dias, todo o sistema liberado) ou
/// faz login numa assinatura já existente.
/// </summary>
public sealed class WelcomeWindow : Window
{
    /// <summary>
    /// Kept so the click handlers and Pronto all act on the same manager the caller passed in.
    /// </summary>
    private readonly LicenseManager _lm;

    public WelcomeWindow(LicenseManager lm, string? aviso = null)
    {
        _lm = lm;
        Lic.Janela(this, "Bem-vindo ao ObtaTec", 820);

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(Lic.Titulo("Bem-vindo ao ObtaTec"));
        stack.Children.Add(Lic.Texto("Para começar, escolha uma das opções abaixo.", 13));

        // A null or empty aviso adds nothing to the layout.
        if (!string.IsNullOrEmpty(aviso))
        {
            var err0 = Lic.Erro();
            Lic.MostrarErro(err0, aviso);
            err0.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(err0);
        }

        // ===== duas colunas =====
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        // The fixed 14-pixel middle column is only a gap, so the cards go in columns 0 and 2.
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        cols.ColumnDefinitions.Add(new ColumnDefinition());

        // ---------- coluna A: criar conta de teste ----------
        var colA = new StackPanel();
        colA.Children.Add(Lic.Selo("7 DIAS GRÁTIS", Lic.FundoAzul, Paint.Blue));
        colA.Children.Add(new TextBlock { Text = "Quero testar", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
        colA.Children.Add(Lic.Texto("Todas as funções liberadas. Não pede cartão.", 12.5));

        var opF = Lic.Escolha("Pessoa física", "trabalho com CPF"); var opJ = Lic.Escolha("Pessoa jurídica", "tenho CNPJ");
        opF.IsChecked = true;
        var tipo = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        tipo.ColumnDefinitions.Add(new ColumnDefinition());
        tipo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        tipo.ColumnDefinitions.Add(new ColumnDefinition());
        // opF stays in column 0, the default.
        Grid.SetColumn(opJ, 2);
        tipo.Children.Add(opF); tipo.Children.Add(opJ);
        colA.Children.Add(tipo);

        var nome = Lic.Caixa(); var empresa = Lic.Caixa(); var doc = Lic.Caixa();
        var zap = Lic.Caixa(); var fixo = Lic.Caixa(); var email = Lic.Caixa(); var senha = Lic.Senha();

        colA.Children.Add(Lic.Rotulo("Seu nome completo")); colA.Children.Add(nome);
        var rotEmpresa = Lic.Rotulo("Nome da empresa");
        var linhaEmpresa = new StackPanel();
        linhaEmpresa.Children.Add(rotEmpresa); linhaEmpresa.Children.Add(empresa);
        colA.Children.Add(linhaEmpresa);

        var rotDoc = Lic.Rotulo("CPF");
        colA.Children.Add(Lic.Par(rotDoc, doc, Lic.Rotulo("Celular / WhatsApp"), zap));
        colA.Children.Add(Lic.Par(Lic.Rotulo("Telefone fixo (opcional)"), fixo, Lic.Rotulo("E-mail"), email));
        colA.Children.Add(Lic.Rotulo("Crie uma senha (para entrar em outra máquina depois)"));
        colA.Children.Add(senha);

        // The mask choice is passed as a function and so can be read again each time. The returned
        // action reapplies it, letting one box switch between CPF and CNPJ formatting when the
        // radio changes.
        Action repintarDoc = Lic.Mascara(doc, () =>
            opJ.IsChecked != true ? (Func<string, string>)Lic.CpfParcial : Lic.CnpjParcial);
        Lic.Mascara(zap, () => Lic.FoneParcial);
        Lic.Mascara(fixo, () => Lic.FoneParcial);

        void atualizarTipo()
        {
            var juridica = opJ.IsChecked == true;
            linhaEmpresa.Visibility = juridica ? Visibility.Visible : Visibility.Collapsed;
            rotDoc.Text = juridica ? "CNPJ" : "CPF";
            var d = Lic.SoDigitos(doc.Text);
            // Example: switching from company to person with 14 digits typed gives 14 > 11, so the
            // box is cleared rather than cut into a wrong CPF. Going the other way, an 11-digit
            // CPF is within the 14 limit and is kept.
            if (d.Length > (juridica ? 14 : 11)) doc.Text = "";
            repintarDoc();
        }
        opF.Checked += (_, _) => atualizarTipo();
        opJ.Checked += (_, _) => atualizarTipo();
        // opF was checked before the Checked handlers were attached, so no event fired. This call
        // applies the person layout at start: company row hidden and label CPF.
        atualizarTipo();

        var erroT = Lic.Erro();
        var criar = Lic.Botao("Começar o teste grátis", "AccentButton");
        criar.Margin = new Thickness(0, 14, 0, 0);
        criar.HorizontalAlignment = HorizontalAlignment.Stretch;
        criar.Click += async (_, _) =>
        {
            // Person or company is sent as "F" or "J". The company name is sent empty for a person
            // even if something was typed earlier. Document and phones go as digits only, and the
            // text fields are trimmed; the password is sent as typed.
            bool juridica = opJ.IsChecked == true;
            if (await Lic.Tentar(this, erroT, () => _lm.StartTrialAsync(
                juridica ? "J" : "F", nome.Text.Trim(), juridica ? empresa.Text.Trim() : "",
                Lic.SoDigitos(doc.Text), Lic.SoDigitos(fixo.Text), Lic.SoDigitos(zap.Text),
                email.Text.Trim(), senha.Password)))
                Pronto();
        };
        colA.Children.Add(criar);
        colA.Children.Add(erroT);

        var cardA = Lic.Cartao(colA, true);
        cols.Children.Add(cardA);

        // ---------- coluna B: já tenho assinatura ----------
        var colB = new StackPanel();
        colB.Children.Add(new TextBlock { Text = "Já tenho assinatura", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        colB.Children.Add(Lic.Texto("Entre com o e-mail e a senha da assinatura para liberar esta máquina.", 12.5));

        // Prefilled with the stored e-mail when saved state exists, otherwise empty.
        var email2 = Lic.Caixa(lm.State?.Email ?? "");
        var senha2 = Lic.Senha();
        colB.Children.Add(Lic.Rotulo("E-mail")); colB.Children.Add(email2);
        colB.Children.Add(Lic.Rotulo("Senha")); colB.Children.Add(senha2);

        var erroE = Lic.Erro();
        var entrar = Lic.Botao("Entrar", "PrimaryButton");
        entrar.Margin = new Thickness(0, 14, 0, 0);
        entrar.HorizontalAlignment = HorizontalAlignment.Stretch;
        entrar.Click += async (_, _) =>
        {
            if (await Lic.Tentar(this, erroE, () => _lm.LoginAsync(email2.Text.Trim(), senha2.Password)))
                Pronto();
        };
        colB.Children.Add(entrar);
        colB.Children.Add(erroE);
        colB.Children.Add(Lic.Link("Esqueci a senha", () => Lic.Abrir("https://conta.example/senha.php")));
        colB.Children.Add(new Separator { Margin = new Thickness(0, 14, 0, 8) });
        var naoNet = new TextBlock { FontSize = 12.5, Foreground = Paint.Muted, Text = "Máquina sem internet? " };
        var linkOff = new Hyperlink(new Run("Ativar sem internet"));
        linkOff.Click += (_, _) =>
        {
            var w = new OfflineWindow(_lm) { Owner = this };
            // Offline activation continues to Pronto only when OfflineWindow returns true.
            if (w.ShowDialog() == true) Pronto();
        };
        naoNet.Inlines.Add(linkOff);
        colB.Children.Add(naoNet);

        var cardB = Lic.Cartao(colB, false);
        Grid.SetColumn(cardB, 2);
        cols.Children.Add(cardB);

        stack.Children.Add(cols);

        // ===== pé =====
        var pe = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Setting DialogResult closes a window opened with ShowDialog, so no Close call is needed
        // here.
        var sair = Lic.Botao("Sair", null, (_, _) => { DialogResult = false; });
        DockPanel.SetDock(sair, Dock.Right);
        pe.Children.Add(sair);
        // Added last, the text fills the DockPanel space left of the right-docked Sair button.
        pe.Children.Add(new TextBlock
        {
            Text = "Código desta máquina: " + lm.MachineCode + " · precisa de internet só nesta primeira vez.",
            Foreground = Paint.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(pe);

        Content = stack;
        Loaded += (_, _) => nome.Focus();
    }

    /// <summary>
    /// Leaves the window open when the manager is not activated. Activated but unable to print, it
    /// closes with true without a message. Otherwise it confirms first and then closes with true.
    /// </summary>
    private void Pronto()
    {
        if (!_lm.IsActivated) return;
        if (!_lm.CanPrint) { DialogResult = true; return; }
        // If Payload is null, the interpolated date is empty and the sentence still shows.
        string msg = _lm.Status == LicenseStatus.Trial
            ? $"Pronto! O teste grátis vai até {_lm.Payload?.PaidUntilDate:dd/MM/yyyy}. Bom trabalho!"
            : "Pronto! Esta máquina está liberada.";
        MessageBox.Show(this, msg, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }
}
