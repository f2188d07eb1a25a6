/*
 * Asks an administrator to authenticate so that one blocked action can proceed just this once. The
 * list shows only active users with IsAdmin set. Liberar passes the chosen login and password to
 * UserManager.AutenticarAdmin. If that returns a user, it is exposed as Admin and the dialog
 * closes with DialogResult true. Cancel closes with false, so callers should read Admin only after
 * a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

/// <summary>
/// Pede a senha de um administrador para liberar UMA tela, só desta vez.
/// </summary>
public sealed class UnlockWindow : Window
{
    /// <summary>
    /// Stays null until Liberar succeeds, and then holds the user returned by AutenticarAdmin
    /// rather than the list item.
    /// </summary>
    public AppUser? Admin { get; private set; }

    private readonly UserManager _usuarios;
    private readonly ComboBox _quem;
    private readonly PasswordBox _senha;
    private readonly TextBlock _erro;

    /// <summary>
    /// oQue begins the explanation sentence. For example, "Relatórios" yields "Relatórios não está
    /// liberado para" followed by the current user's name.
    /// </summary>
    public UnlockWindow(UserManager usuarios, string oQue)
    {
        _usuarios = usuarios;
        Lic.Janela(this, "Liberar", 400);
        WindowStyle = WindowStyle.SingleBorderWindow;

        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        stack.Children.Add(Lic.Titulo("Precisa de um administrador"));
        stack.Children.Add(Lic.Texto($"{oQue} não está liberado para {usuarios.CurrentName}. Quem administra " +
                                     "o ObtaTec pode liberar agora, só desta vez."));

        // ToList takes a snapshot, so the combo box and the enabled check both use this fixed
        // list.
        var admins = usuarios.Set.Ativos.Where(u => u.IsAdmin).ToList();

        stack.Children.Add(Lic.Rotulo("ADMINISTRADOR"));
        _quem = new ComboBox
        {
            Height = 34, FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            ItemsSource = admins,
            DisplayMemberPath = nameof(AppUser.Name),
        };
        stack.Children.Add(_quem);

        stack.Children.Add(Lic.Rotulo("SENHA"));
        _senha = Lic.Senha();
        _senha.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Liberar(); } };
        stack.Children.Add(_senha);

        _erro = new TextBlock
        {
            FontSize = 12.5, Foreground = Lic.Vermelho, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_erro);

        _quem.SelectionChanged += (_, _) => { _erro.Text = ""; _senha.Focus(); };

        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        botoes.Children.Add(Lic.Botao("Cancelar", onClick: (_, _) => DialogResult = false));
        var liberar = Lic.Botao("Liberar", "PrimaryButton", (_, _) => Liberar());
        liberar.IsDefault = true;
        // With no administrators the button is disabled and a warning is added below. Enter in the
        // password box still calls Liberar, which then stops at the selection check.
        liberar.IsEnabled = admins.Count > 0;
        botoes.Children.Add(liberar);
        stack.Children.Add(botoes);

        if (admins.Count == 0)
            stack.Children.Add(Lic.Texto(
                "Nenhum administrador chegou até este computador ainda. Conecte à internet uma vez para o " +
                "programa buscar a lista, ou libere esta permissão em portal.example/conta.", 11.5, Lic.Ambar));

        Content = stack;
        // Preselects the first administrator, or leaves the selection empty when there are none.
        _quem.SelectedItem = admins.FirstOrDefault();

        Loaded += (_, _) => _senha.Focus();
    }

    private void Liberar()
    {
        if (_quem.SelectedItem is not AppUser u) { Mostrar("Escolha o administrador."); return; }
        // A null result means authentication failed, and erro then carries the message to show.
        var admin = _usuarios.AutenticarAdmin(u.Login, _senha.Password, out var erro);
        if (admin is null)
        {
            // The password is cleared and refocused so another attempt can follow without
            // reopening the dialog.
            Mostrar(erro);
            _senha.Clear();
            _senha.Focus();
            return;
        }
        Admin = admin;
        DialogResult = true;
    }

    private void Mostrar(string? texto)
    {
        _erro.Text = texto;
        _erro.Visibility = Visibility.Visible;
    }
}
