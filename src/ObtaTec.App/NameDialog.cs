/*
 * Asks for one name in a modal window. OK stays disabled while the trimmed text is empty. On OK,
 * the trimmed text goes to Value and the dialog closes with a true result. Cancel or Esc closes it
 * with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaTec.App;

/// <summary>Pede um nome (de uma predefinição, por exemplo).</summary>
public sealed class NameDialog : Window
{
    /// <summary>O nome digitado, sem espaços nas pontas.</summary>
    public string Value { get; private set; } = "";

    public NameDialog(string titulo, string rotulo, string valorInicial)
    {
        Lic.Janela(this, titulo, 400);
        var painel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        painel.Children.Add(Lic.Titulo(titulo));
        painel.Children.Add(Lic.Rotulo(rotulo));
        var caixa = Lic.Caixa(valorInicial);
        painel.Children.Add(caixa);

        var ok = Lic.Botao("OK", "PrimaryButton", (_, _) =>
        {
            Value = caixa.Text.Trim();
            DialogResult = true;
        });
        ok.IsDefault = true;
        // The initial state is set here because TextChanged only fires on later edits, so a blank
        // initial value starts with OK disabled.
        ok.IsEnabled = caixa.Text.Trim().Length > 0;
        caixa.TextChanged += (_, _) => ok.IsEnabled = caixa.Text.Trim().Length > 0;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, ok));
        Content = painel;

        // Focus and selection wait for Loaded, when the box is on screen, so typing replaces the
        // whole initial value.
        Loaded += (_, _) => { caixa.Focus(); caixa.SelectAll(); };
    }
}
