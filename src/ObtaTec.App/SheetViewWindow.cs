/*
 * Builds a read-only window for one order sheet, all in the constructor. It shows a header with
 * the order number, customer and source path, then the configuration text passed in and any
 * non-blank manual-finishing notes. Below those comes the raw sheet text in a scrolling box. No
 * state is kept once the window is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaTec.Core.Instructions;

namespace ObtaTec.App;

/// <summary>
/// A ficha como veio na pasta, com a linha do que o programa entendeu dela e o
/// acabamento que fica para fazer na mão.
/// </summary>
public sealed class SheetViewWindow : Window
{
    public SheetViewWindow(OrderSheet ficha, string configuracao, IEnumerable<string> notas)
    {
        // A blank order number falls back to the generic title, so "123" gives "Ficha do pedido
        // 123" and null gives "Ficha do pedido".
        var titulo = string.IsNullOrWhiteSpace(ficha.OrderNumber) ? "Ficha do pedido" : "Ficha do pedido " + ficha.OrderNumber;
        Lic.Janela(this, titulo, 620);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo(titulo));
        if (!string.IsNullOrWhiteSpace(ficha.CustomerName))
            painel.Children.Add(Lic.Texto(ficha.CustomerName!, 13));
        if (!string.IsNullOrWhiteSpace(ficha.SourcePath))
            painel.Children.Add(Lic.Texto(ficha.SourcePath!, 11.5));

        painel.Children.Add(Lic.Rotulo("O QUE O PROGRAMA ENTENDEU"));
        // An empty or blank configuration string shows "nada a configurar" rather than an empty
        // value.
        painel.Children.Add(AccountWindow.Valor(string.IsNullOrWhiteSpace(configuracao) ? "nada a configurar" : configuracao));

        // Blank notes are filtered out first, so the heading appears only when at least one real
        // note remains.
        var lista = notas.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (lista.Count > 0)
        {
            painel.Children.Add(Lic.Rotulo("ACABAMENTO A FAZER NA MÃO"));
            foreach (var nota in lista)
                painel.Children.Add(Lic.Texto("•  " + nota, 12.5, Lic.Ambar));
        }

        painel.Children.Add(Lic.Rotulo("TEXTO DA FICHA"));
        // A read-only TextBox lets the raw text be selected but not edited. The fixed 300 height
        // with automatic scrolling stops a long sheet from stretching the window.
        painel.Children.Add(new TextBox
        {
            Text = ficha.RawText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"), FontSize = 12.5,
            Height = 300, Padding = new Thickness(6),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        // The button is both cancel and default, so Esc and Enter each close the window.
        var fechar = Lic.Botao("Fechar", null, (_, _) => Close());
        fechar.IsCancel = true;
        fechar.IsDefault = true;
        painel.Children.Add(Lic.Rodape(fechar));
        Content = painel;
    }
}
