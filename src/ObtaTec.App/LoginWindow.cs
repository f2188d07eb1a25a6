/*
 * Builds a modal sign-in dialog where the person picks an active user from a list and types a
 * password. Enter in the password box or the default button both run Entrar, which checks the
 * credentials through the shared UserManager. On success it stores the login in EnteredLogin,
 * saves or clears the remembered user, and closes with DialogResult true. Closing the program from
 * the dialog returns false instead. The "remember" checkbox follows the selected user, so its
 * state always reflects the person currently chosen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

/// <summary>
/// A tela de entrada: quem quer usar o ObtaTec escolhe o próprio nome e digita a
/// própria senha. Pode pedir para o programa lembrar o usuário neste computador.
/// </summary>
public sealed class LoginWindow : Window
{
    /// <summary>
    /// Stays empty unless Entrar succeeds, so callers should read it only after the dialog returns
    /// true.
    /// </summary>
    public string EnteredLogin { get; private set; } = "";

    private readonly UserManager _usuarios;
    private readonly ComboBox _quem;
    private readonly PasswordBox _senha;
    private readonly TextBlock _erro;
    private readonly CheckBox _lembrar;

    public LoginWindow(UserManager usuarios, string? ultimoLogin, string grafica)
    {
        _usuarios = usuarios;
        Lic.Janela(this, "ObtaTec", 400);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        stack.Children.Add(Lic.Titulo("Entrar no ObtaTec"));
        stack.Children.Add(Lic.Texto((string.IsNullOrWhiteSpace(grafica) ? "" : grafica + ". ") +
                                     "Escolha o seu nome e digite a sua senha."));

        stack.Children.Add(Lic.Rotulo("QUEM ESTÁ USANDO"));
        _quem = new ComboBox
        {
            Height = 34, FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            ItemsSource = usuarios.Set.Ativos,
            DisplayMemberPath = nameof(AppUser.Name),
        };
        stack.Children.Add(_quem);

        stack.Children.Add(Lic.Rotulo("SENHA"));
        _senha = Lic.Senha();
        // Enter is marked handled here so the key press is not processed further once Entrar has
        // run.
        _senha.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Entrar(); } };
        stack.Children.Add(_senha);

        _erro = new TextBlock
        {
            FontSize = 12.5, Foreground = Lic.Vermelho, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_erro);

        _lembrar = new CheckBox
        {
            Content = "Lembrar usuário", FontSize = 12.5, Margin = new Thickness(0, 12, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "O programa abre direto com este usuário neste computador, sem pedir a senha. " +
                      "Sai sozinho quando a senha for trocada no site, e quando alguém usar Trocar de usuário.",
        };
        stack.Children.Add(_lembrar);

        // Each change of user clears the old error text and reloads the checkbox from that user's
        // stored "remembered" state, then moves focus to the password.
        _quem.SelectionChanged += (_, _) =>
        {
            _erro.Text = "";
            if (_quem.SelectedItem is AppUser u) _lembrar.IsChecked = usuarios.EstaLembrado(u.Login);
            _senha.Focus();
        };

        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // A false DialogResult closes the dialog without setting EnteredLogin.
        botoes.Children.Add(Lic.Botao("Fechar o programa", onClick: (_, _) => DialogResult = false));
        var entrar = Lic.Botao("Entrar", "PrimaryButton", (_, _) => Entrar());
        entrar.IsDefault = true;
        botoes.Children.Add(entrar);
        stack.Children.Add(botoes);

        stack.Children.Add(Lic.Texto("Os usuários são cadastrados em portal.example/conta, por quem administra a assinatura.", 11.5));

        Content = stack;

        // Abre na última pessoa que entrou neste computador, para a senha ser só ela digitar.
        var ultimo = usuarios.Set.Ativos.FirstOrDefault(u => string.Equals(u.Login, ultimoLogin,
            System.StringComparison.OrdinalIgnoreCase));
        _quem.SelectedItem = ultimo ?? usuarios.Set.Ativos.FirstOrDefault();
        if (_quem.SelectedItem is AppUser one) _lembrar.IsChecked = usuarios.EstaLembrado(one.Login);

        // A user is already preselected, so focus starts in the password box.
        Loaded += (_, _) => _senha.Focus();
    }

    private void Entrar()
    {
        // Covers an empty active-user list or a cleared selection.
        if (_quem.SelectedItem is not AppUser u) { Mostrar("Escolha quem está usando."); return; }
        // On failure the message comes from erro, the password is wiped and refocused, and the
        // dialog stays open for another try.
        if (!_usuarios.Entrar(u.Login, _senha.Password, out var erro))
        {
            Mostrar(erro);
            _senha.Clear();
            _senha.Focus();
            return;
        }
        EnteredLogin = u.Login;
        // Signing in with the box unchecked calls Esquecer, so the last successful login decides
        // whether any user stays remembered.
        if (_lembrar.IsChecked == true) _usuarios.Lembrar(u);
        else _usuarios.Esquecer();
        DialogResult = true;
    }

    /// <summary>
    /// The error block starts collapsed. Once shown, it stays visible and only its text changes.
    /// </summary>
    private void Mostrar(string? texto)
    {
        _erro.Text = texto;
        _erro.Visibility = Visibility.Visible;
    }
}
