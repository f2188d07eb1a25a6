/*
 * Handles the Options editors for defaults, keywords, the tray map and the cost table. Each
 * handler first checks the user's right through Liberado and stops if it is denied. It then opens
 * a modal editor that works directly on the live settings objects, and calls SettingsStore.Save
 * only when the editor returns true. The cost handler also re-estimates the items that can still
 * change and refreshes the group and list totals.
 */
using System.Windows;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Routing;

namespace ObtaTec.App;

public partial class MainWindow
{
    // ---------- Opções: padrões, palavras-chave, bandejas e custos ----------
    // Cada editor muda as configurações só quando a pessoa salva; aí elas vão para o disco.

    private void Defaults_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.Defaults, "Opções > Modificar padrões")) return;
        // DefaultsWindow writes into _settings.Defaults itself, so only the disk save and the
        // status text remain here. Cancelling leaves both memory and disk untouched.
        if (new DefaultsWindow(_settings.Defaults) { Owner = this }.ShowDialog() != true) return;
        SettingsStore.Save(_settings);
        Lbl_Progress.Text = "Padrões salvos. Valem para os arquivos que entrarem daqui em diante.";
    }

    private void Keywords_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.Keywords, "Opções > Palavras-chave e perfis")) return;
        // RulesWindow receives the live rule list plus pairs of property name and column header.
        // nameof keeps each pair tied to the real KeywordRule property.
        var win = new RulesWindow<KeywordRule>("Palavras-chave",
            "Quando a palavra aparece na ficha, no nome da pasta ou do arquivo, o trabalho vai para a primeira " +
            "impressora pronta da lista. A primeira regra que casa decide.",
            _settings.Keywords.Rules,
            (nameof(KeywordRule.Enabled), "Ligada"), (nameof(KeywordRule.Keyword), "Palavra"),
            (nameof(KeywordRule.Printers), "Impressoras (separe com ;)")) { Owner = this };
        if (win.ShowDialog() != true) return;
        SettingsStore.Save(_settings);
        // The status reports EnabledCount, so rules that were saved but switched off are not
        // counted.
        Lbl_Progress.Text = $"Palavras-chave salvas: {_settings.Keywords.EnabledCount} regra(s) ligada(s).";
    }

    private void Trays_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.TrayMap, "Opções > Mapa de bandejas")) return;
        var win = new RulesWindow<TrayRule>("Mapa de bandejas",
            "Em que bandeja de cada impressora está cada papel. A ficha que pede a gramatura e/ou o nome do papel " +
            "sai da bandeja da regra. Gramatura 0 = qualquer uma.",
            _settings.Trays.Rules,
            (nameof(TrayRule.PrinterName), "Impressora"), (nameof(TrayRule.Weight), "Gramatura (g)"),
            (nameof(TrayRule.PaperKeyword), "Palavra no nome do papel"), (nameof(TrayRule.Tray), "Bandeja")) { Owner = this };
        if (win.ShowDialog() != true) return;
        SettingsStore.Save(_settings);
        Lbl_Progress.Text = $"Mapa de bandejas salvo: {_settings.Trays.Rules.Count} regra(s).";
    }

    private void CostTable_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.EditCost, "Opções > Tabela de custos")) return;
        // CostTableWindow changes _settings.CostTable in place, and the preparer estimates from
        // that same object.
        if (new CostTableWindow(_settings.CostTable) { Owner = this }.ShowDialog() != true) return;
        SettingsStore.Save(_settings);
        // Items printed, printing, or reported by EmImpressao keep their old estimate. Every other
        // item is re-estimated against the new prices.
        foreach (var item in _items.Where(i => i.Status is not (ItemStatus.Printed or ItemStatus.Printing) && !EmImpressao(i)))
            _preparer.Reestimate(item);   // o preparador usa esta mesma tabela
        // UpdateTotals also calls UpdateGroupTotals, but returns first while _bulkAdd is set. This
        // explicit call refreshes the group headers even then.
        UpdateGroupTotals();
        UpdateTotals();
        Lbl_Progress.Text = "Tabela de custos salva.";
    }
}
