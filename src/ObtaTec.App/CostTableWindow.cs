/*
 * Edits a CostTable in place through a modal form. It has four money fields and a pages-per-minute
 * field, all shown with pt-BR formatting. Nothing reaches the table until Salvar has validated
 * every field. Then all five values are assigned together and the dialog returns true, so the
 * caller can save only after a true ShowDialog.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ObtaTec.Core.Costing;

namespace ObtaTec.App;

/// <summary>Opções > Tabela de custos: o preço do click, do papel e do acabamento, e a velocidade.</summary>
public sealed class CostTableWindow : Window
{
    /// <summary>
    /// The pt-BR culture makes the comma the decimal separator, both when values are shown and when
    /// they are parsed back.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    public CostTableWindow(CostTable custos)
    {
        Lic.Janela(this, "Tabela de custos", 460);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo("Tabela de custos"));
        painel.Children.Add(Lic.Texto("Valores em reais. O orçamento da lista e da confirmação usa esta tabela.", 12.5));

        var mono = Lic.Caixa(custos.ClickMono.ToString(Br));
        var cor = Lic.Caixa(custos.ClickColor.ToString(Br));
        painel.Children.Add(Lic.Par(Lic.Rotulo("CLICK PRETO E BRANCO (por lado)"), mono, Lic.Rotulo("CLICK COLORIDO (por lado)"), cor));
        var papel = Lic.Caixa(custos.SheetPaper.ToString(Br));
        var acabamento = Lic.Caixa(custos.FinishingPerDocument.ToString(Br));
        painel.Children.Add(Lic.Par(Lic.Rotulo("PAPEL (por folha)"), papel, Lic.Rotulo("ACABAMENTO (por documento)"), acabamento));
        painel.Children.Add(Lic.Rotulo("VELOCIDADE DA COPIADORA (páginas por minuto)"));
        var ppm = Lic.Caixa(custos.PagesPerMinute.ToString());
        painel.Children.Add(ppm);

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            // Each money field is trimmed, every dot is turned into a comma, and the text is
            // parsed with pt-BR rules. A negative or unparsable value becomes null. For example,
            // "0.06" becomes "0,06" and parses as 0.06.
            var valores = new[] { mono, cor, papel, acabamento }
                .Select(c => decimal.TryParse(c.Text.Trim().Replace('.', ','), NumberStyles.Number, Br, out var v) && v >= 0 ? v : (decimal?)null)
                .ToList();
            // Any invalid money field stops the save before anything is assigned, so the table is
            // never left half updated.
            if (valores.Any(v => v is null)) { Lic.MostrarErro(erro, "Digite os valores como 0,06 (sem R$)."); return; }
            // Speed must be a whole number of 1 or more. "0", "2,5" or an empty box stop the save.
            if (!int.TryParse(ppm.Text.Trim(), out var velocidade) || velocidade < 1)
            { Lic.MostrarErro(erro, "A velocidade é um número de páginas por minuto, a partir de 1."); return; }
            // The indices follow the array order above: mono, color, paper, finishing. The null
            // check above makes each Value present.
            custos.ClickMono = valores[0]!.Value;
            custos.ClickColor = valores[1]!.Value;
            custos.SheetPaper = valores[2]!.Value;
            custos.FinishingPerDocument = valores[3]!.Value;
            custos.PagesPerMinute = velocidade;
            DialogResult = true;
        });
        salvar.IsDefault = true;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, salvar));
        Content = painel;
    }
}
