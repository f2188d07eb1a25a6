/*
 * Edits a list of rules of any class type T in a DataGrid that shows only the requested
 * properties. The rules are copied through a JSON round trip and edited in the copy; they are
 * written back into the caller's list only on Salvar. Boolean properties get checkbox columns, and
 * List<string> properties appear as semicolon-separated text through Lista.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObtaTec.App;

/// <summary>
/// Uma tabela de regras para editar (mapa de bandejas, palavras-chave): uma linha por regra,
/// só as colunas pedidas. Trabalha numa cópia e só passa para a lista recebida ao salvar.
/// </summary>
public sealed class RulesWindow<T> : Window where T : class, new()
{
    public RulesWindow(string titulo, string explicacao, List<T> regras, params (string propriedade, string cabecalho)[] colunas)
    {
        Lic.Janela(this, titulo, 760);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo(titulo));
        painel.Children.Add(Lic.Texto(explicacao, 12.5));

        // The JSON round trip makes objects independent of the originals, so Cancel leaves them
        // untouched; only properties JsonSerializer handles survive, and a null result becomes an
        // empty list.
        var copia = new ObservableCollection<T>(JsonSerializer.Deserialize<List<T>>(JsonSerializer.Serialize(regras)) ?? new());
        var tabela = new DataGrid
        {
            ItemsSource = copia, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 320, FontSize = 13,
        };
        foreach (var (propriedade, cabecalho) in colunas)
        {
            // A property name that T does not have makes GetProperty return null, and this line
            // throws.
            var tipo = typeof(T).GetProperty(propriedade)!.PropertyType;
            DataGridColumn coluna = tipo == typeof(bool)
                ? new DataGridCheckBoxColumn { Binding = new Binding(propriedade) }
                : new DataGridTextColumn
                {
                    // Lista de nomes: uma célula de texto, separados por ";".
                    Binding = new Binding(propriedade) { Converter = tipo == typeof(List<string>) ? new Lista() : null },
                };
            coluna.Header = cabecalho;
            coluna.Width = tipo == typeof(bool) ? DataGridLength.Auto : new DataGridLength(1, DataGridLengthUnitType.Star);
            tabela.Columns.Add(coluna);
        }
        painel.Children.Add(tabela);
        painel.Children.Add(Lic.Texto("A última linha em branco acrescenta uma regra; Delete apaga a linha selecionada.", 11.5));

        var salvar = Lic.Botao("Salvar", "PrimaryButton", (_, _) =>
        {
            // Commits a row still being edited, so text typed in an open cell is included before
            // the copy is taken.
            tabela.CommitEdit(DataGridEditingUnit.Row, true);
            // Clear plus AddRange keeps the same list instance, so whoever holds the caller's list
            // sees the new rules.
            regras.Clear();
            regras.AddRange(copia);
            DialogResult = true;
        });
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, salvar));
        Content = painel;
    }
}

/// <summary>Mostra uma lista de nomes como "a; b" e volta o texto para a lista.</summary>
internal sealed class Lista : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        string.Join("; ", value as IEnumerable<string> ?? []);

    /// <summary>
    /// Trims each piece and drops empty ones. Example: "a; ;b " becomes ["a", "b"].
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        (value as string ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
}
