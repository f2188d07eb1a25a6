using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaTec.Core.Licensing;

namespace ObtaTec.App;

/// <summary>Pequenas construções visuais reaproveitadas nas janelas da licença.</summary>
internal static class Lic
{
    // ── Cartão inicial — identidade visual ObtaTec (azul escuro + laranja) ──
    // Espelho das cores do site (assets/index.css):
    //   azul escuro #093170  · laranja #FF6B00  · fundo laranja #FFF8F2
    public static readonly SolidColorBrush AzulEscuro
        = new SolidColorBrush(Color.FromRgb(0x09, 0x31, 0x70));
    public static readonly SolidColorBrush Laranja
        = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x00));
    public static readonly SolidColorBrush FundoLaranja
        = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xF2));

    // ── Faixas de aviso (fundo + letra) ───────────────────────────────────
    public static readonly SolidColorBrush Vermelho
        = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B));
    public static readonly SolidColorBrush FundoVermelho
        = new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
    public static readonly SolidColorBrush Verde
        = new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D));
    public static readonly SolidColorBrush FundoVerde
        = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
    public static readonly SolidColorBrush Ambar
        = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
    public static readonly SolidColorBrush FundoAmbar
        = new SolidColorBrush(Color.FromRgb(0xFE, 0xF3, 0xC7));
    public static readonly SolidColorBrush FundoAzul
        = new SolidColorBrush(Color.FromRgb(0xEE, 0xF4, 0xFF));

    /// <summary>
    /// Janela com as regras visuais do usuário: largura fixa, título à esquerda,
    /// sem caixa de tamanho/minimizar/maximizar, sempre com a cor principal.
    /// Só o botão de fechar aparece.
    /// </summary>
    public static void Janela(Window w, string titulo, double largura)
    {
        w.Title = titulo;
        w.Width = largura;
        // Width stays fixed while height follows the content, so the footer is not clipped.
        w.SizeToContent = SizeToContent.Height;
        w.ResizeMode = ResizeMode.NoResize;   // esconde minimizar/maximizar/tamanho
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Background = Brushes.White;          // cor principal fixa
        w.ShowInTaskbar = false;
    }

    public static TextBlock Titulo(string t) => new()
    {
        Text = t, FontSize = 19, FontWeight = FontWeights.SemiBold,
        Foreground = AzulEscuro, Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// A null color falls back to Paint.Muted.
    /// </summary>
    public static TextBlock Texto(string t, double tam = 13, Brush cor = null) => new()
    {
        Text = t, FontSize = tam, Foreground = cor ?? Paint.Muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
    };

    public static TextBlock Rotulo(string t) => new()
    {
        Text = t, FontSize = 11.5, Foreground = Paint.Muted,
        Margin = new Thickness(0, 8, 0, 3),
    };

    public static TextBox Caixa(string valor = "") => new()
    {
        Text = valor, Height = 32, FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(6, 0, 6, 0),
    };

    public static PasswordBox Senha() => new()
    {
        Height = 32, FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(6, 0, 6, 0),
    };

    /// <summary>Botão com o estilo da casa. <paramref name="estilo"/> é a chave de
    /// um estilo presente em AppStyles.xaml ("PrimaryButton", "LinkBtn").</summary>
    public static Button Botao(string texto, string estilo = null,
        RoutedEventHandler onClick = null) =>
        new Button { Content = texto, Padding = new Thickness(16, 8, 16, 8),
                     Margin = new Thickness(8, 0, 0, 0), MinHeight = 34,
                     Cursor = System.Windows.Input.Cursors.Hand }.Then(b =>
        {
            // An unknown style key is ignored and the button keeps the default look, without
            // throwing.
            if (estilo != null && Application.Current.TryFindResource(estilo) is Style s) b.Style = s;
            if (onClick != null) b.Click += onClick;
        });

    /// <summary>Texto que funciona como link.</summary>
    public static TextBlock Link(string texto, Action clique)
    {
        var h = new Hyperlink(new Run(texto));
        h.Click += (_, _) => clique();
        return new TextBlock(h) { FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0) };
    }

    /// <summary>
    /// Abre o endereço no <b>navegador padrão do Windows</b>.
    /// </summary>
    public static void Abrir(string url)
    {
        // UseShellExecute must be true to open an address through the shell on .NET Core and
        // later; any failure is shown to the user, not rethrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show($"Não consegui abrir o navegador:\n\n{ex.Message}\n\nEndereço: {url}", "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Formata só para exibir — o servidor recebe sempre os 11/14 dígitos.</summary>
    public static string Cnpj(string d) => d.Length == 14
        ? $"{d[..2]}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d[12..]}"
        : d.Length == 11
            ? $"{d[..3]}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d[9..]}" : d;

    /// <summary>Só os algarismos do texto.</summary>
    public static string SoDigitos(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Formatos de exibição. Só o que é digitado ganha a máscara — o texto que
    /// o site devolve já vem no mesmo formato, então não precisa de nada.</summary>
    public static string CpfParcial(string d) => (d.Length > 11 ? d[..11] : d) switch
    {
        var x when x.Length > 9 => $"{x[..3]}.{x.Substring(3, 3)}.{x.Substring(6, 3)}-{x[9..]}",
        var x when x.Length > 6 => $"{x[..3]}.{x.Substring(3, 3)}.{x[6..]}",
        var x when x.Length > 3 => $"{x[..3]}.{x[3..]}", var x => x,
    };
    /// <summary>
    /// Digits beyond 14 are dropped, and each branch formats whatever has been typed so far, e.g.
    /// "1234567" gives "12.345.67".
    /// </summary>
    public static string CnpjParcial(string d) => (d.Length > 14 ? d[..14] : d) switch
    {
        var x when x.Length > 12 => $"{x[..2]}.{x.Substring(2, 3)}.{x.Substring(5, 3)}/{x.Substring(8, 4)}-{x[12..]}",
        var x when x.Length > 8 => $"{x[..2]}.{x.Substring(2, 3)}.{x.Substring(5, 3)}/{x[8..]}",
        var x when x.Length > 5 => $"{x[..2]}.{x.Substring(2, 3)}.{x[5..]}",
        var x when x.Length > 2 => $"{x[..2]}.{x[2..]}", var x => x,
    };
    /// <summary>
    /// Eleven digits give "(11) 91234-5678"; ten give "(11) 1234-5678"; digits beyond 11 are
    /// dropped.
    /// </summary>
    public static string FoneParcial(string d) => (d.Length > 11 ? d[..11] : d) switch
    {
        var x when x.Length > 10 => $"({x[..2]}) {x.Substring(2, 5)}-{x[7..]}",
        var x when x.Length > 6 => $"({x[..2]}) {x.Substring(2, 4)}-{x[6..]}",
        var x when x.Length > 2 => $"({x[..2]}) {x[2..]}", var x => x,
    };

    /// <summary>Máscara viva para o CPF, CNPJ e telefone.
    /// <paramref name="formatoAtual"/> devolve o formato correto conforme o tipo de pessoa.</summary>
    public static Action Mascara(TextBox caixa, Func<Func<string, string>> formatoAtual)
    {
        // Setting Text inside TextChanged raises TextChanged again; dentro stops that second pass
        // from reformatting.
        bool dentro = false;
        caixa.TextChanged += (_, _) =>
        {
            if (dentro) return;
            dentro = true;
            caixa.Text = formatoAtual()(SoDigitos(caixa.Text));
            // Formatting shifts positions, so the caret always moves to the end, even after an
            // edit in the middle.
            caixa.CaretIndex = caixa.Text.Length;
            dentro = false;
        };
        // The returned action reformats on demand, for when formatoAtual starts returning another
        // format with the current text unchanged.
        return () =>
        {
            if (dentro) return;
            dentro = true;
            caixa.Text = formatoAtual()(SoDigitos(caixa.Text));
            caixa.CaretIndex = caixa.Text.Length;
            dentro = false;
        };
    }

    /// <summary>
    /// Any other value, null included, counts as having no billing.
    /// </summary>
    public static bool TemCobranca(string assinatura) =>
        assinatura is "authorized" or "vitalicia" or "pix" or "boleto";

    /// <summary>Cor de um selo de status, dentro dos estilos da casa.</summary>
    public static (Brush fundo, Brush cor) CoresDoSelo(LicenseStatus s) => s switch
    {
        LicenseStatus.Active  => (FundoVerde,   Verde),
        LicenseStatus.Trial   => (FundoAzul,    Paint.Blue),
        LicenseStatus.PaymentDue => (FundoAmbar,   Ambar),
        LicenseStatus.Suspended => (FundoVermelho, Vermelho),
        LicenseStatus.ClockError => (FundoVermelho, Vermelho),
        _                     => (FundoVermelho, Vermelho),
    };

    /// <summary>Texto curto do selo de status no painel de licença.</summary>
    public static string SeloTexto(LicenseStatus s) => s switch
    {
        LicenseStatus.Trial      => "EM TESTE",
        LicenseStatus.Active     => "ATIVA",
        LicenseStatus.PaymentDue    => "ATRASADA",
        LicenseStatus.Suspended    => "BLOQUEADA",
        LicenseStatus.ClockError => "CONFIRA O RELÓGIO",
        LicenseStatus.NotConfigured => "SEM CHAVE",
        _                        => "NÃO ATIVADA",
    };

    /// <summary>Cartão destacado com cantos arredondados (borda + fundo da casa).</summary>
    public static Border Cartao(UIElement filho, bool destaque = false) => new()
    {
        BorderBrush = destaque ? Laranja : Paint.Line,
        Background = destaque ? FundoLaranja : Brushes.White,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16),
        Child = filho,
    };

    /// <summary>Selinho pequeno de status (fundo + letra).</summary>
    public static TextBlock Selo(string texto, Brush fundo, Brush cor) => new()
    {
        Text = $" {texto} ", FontSize = 10.5, FontWeight = FontWeights.Bold,
        Background = fundo, Foreground = cor,
        HorizontalAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(4, 1, 4, 1),
    };

    /// <summary>Cartão de escolha (RadioButton com título e descrição).</summary>
    public static RadioButton Escolha(string titulo, string detalhe)
    {
        var miolo = new StackPanel();
        miolo.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
        miolo.Children.Add(new TextBlock
        {
            Text = detalhe, FontSize = 11, Foreground = Paint.Muted, TextWrapping = TextWrapping.Wrap,
        });
        // Every choice shares the group TipoDePessoa, so checking one unchecks the others in the
        // same window.
        return new RadioButton { GroupName = "TipoDePessoa", Content = miolo,
                                 Cursor = System.Windows.Input.Cursors.Hand }.Then(b =>
        {
            var estilo = Application.Current.TryFindResource("ModeCard") as Style;
            if (estilo != null) b.Style = estilo;
        });
    }

    /// <summary>Duas colunas iguais.</summary>
    public static Grid Par(UIElement rotuloA, UIElement campoA, UIElement rotuloB, UIElement campoB)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 10-pixel gutter; the two outer columns split the remaining width equally.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var a = new StackPanel(); a.Children.Add(rotuloA); a.Children.Add(campoA);
        var b = new StackPanel(); b.Children.Add(rotuloB); b.Children.Add(campoB);
        // Only b needs a column set; a stays in column 0 by default.
        Grid.SetColumn(b, 2);
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    public static TextBlock Erro() => new()
    {
        Foreground = Vermelho, Background = FundoVermelho,
        Padding = new Thickness(10, 7, 10, 7),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed,
        FontSize = 12.5,
    };

    public static void MostrarErro(TextBlock alvo, string msg)
    {
        alvo.Text = msg ?? "";
        // A null or empty message hides the bar.
        alvo.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Faixa final das janelas: ação principal à direita.</summary>
    public static StackPanel Rodape(params UIElement[] itens)
    {
        var p = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Items appear left to right in argument order, so the main action goes last.
        foreach (var i in itens) p.Children.Add(i);
        return p;
    }

    /// <summary>
    /// Executa uma ação de rede/validação mostrando o erro de forma amigável.
    /// Bloqueia a janela (evita clique duplo) enquanto a ação roda.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> Tentar(
        Window w, TextBlock erro, Func<System.Threading.Tasks.Task> acao)
    {
        // Clears the previous error before each attempt.
        MostrarErro(erro, null);
        // The whole window is disabled while the action awaits, blocking a second click; the
        // finally re-enables it even when the action throws.
        w.IsEnabled = false;
        w.Cursor = System.Windows.Input.Cursors.Wait;
        // True only when the action finished without throwing; a LicenseApiException message is
        // shown as is, any other error gets a prefix.
        try { await acao(); return true; }
        catch (LicenseApiException ex) { MostrarErro(erro, ex.Message); return false; }
        catch (Exception ex)           { MostrarErro(erro, $"Algo deu errado: {ex.Message}"); return false; }
        finally { w.IsEnabled = true; w.Cursor = null; }
    }
}

/// Pequeno "fluent" para configurar um controle no construtor de cima.
internal static class ButtonFluent
{
    /// <summary>
    /// Runs the action on the object right away and returns the same object, so setup can follow an
    /// initializer inside an expression.
    /// </summary>
    public static T Then<T>(this T b, Action<T> acao) { acao(b); return b; }
}
