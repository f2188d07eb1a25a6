using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Printing;

namespace ObtaTec.Core.Routing;

/// <summary>Palavra-chave → impressoras, na ordem de preferência.</summary>
public sealed class KeywordRule
{
    public string Keyword { get; set; } = "";
    public List<string> Printers { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public RouteSetup? Setup { get; set; }
}

/// <summary>
/// Encaminha o trabalho pela palavra escrita na ficha, no nome da pasta do pedido ou no
/// nome do arquivo ("colorido", "A3", "plotter"). A primeira regra que casa decide; dentro
/// dela vai para a primeira impressora pronta.
/// </summary>
public sealed class KeywordRouter
{
    public List<KeywordRule> Rules { get; set; } = new();

    /// <summary>Procura a palavra também no nome de cada arquivo, não só na ficha e na pasta.</summary>
    public bool SearchFileName { get; set; } = true;

    [JsonIgnore]
    public int EnabledCount => Rules.Count(Usavel);

    /// <summary>O texto onde as palavras são procuradas, já sem acento e em minúsculas.</summary>
    public string BuildHaystack(string? sheetText, string folderName, string fileName)
        => InstructionParser.Norm(string.Join("\n", sheetText ?? "", folderName, fileName));

    public KeywordMatch? Match(string haystack)
    {
        // The haystack is normalized here too, so raw text works as well as the output of
        // BuildHaystack.
        var texto = InstructionParser.Norm(haystack);
        foreach (var regra in Rules.Where(Usavel))
        {
            // The keyword is normalized like the text, then escaped so that "." or "+" in it match
            // literally.
            var palavra = Regex.Escape(InstructionParser.Norm(regra.Keyword.Trim()));
            // The lookarounds stop the word from touching a letter or digit. "a3" matches "folha
            // a3," but not "a30" or "ba3".
            if (!Regex.IsMatch(texto, $@"(?<![\p{{L}}\p{{N}}]){palavra}(?![\p{{L}}\p{{N}}])"))
                continue;

            // Usavel guarantees at least one non-blank printer survives this filter, so
            // impressoras[0] below exists.
            var impressoras = regra.Printers.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            // Printers are queried in list order, and querying stops at the first one that is
            // online.
            var pronta = impressoras.FirstOrDefault(p => PrinterCatalog.GetStatus(p).Online);
            return new KeywordMatch
            {
                Keyword = regra.Keyword,
                Printer = pronta ?? impressoras[0],
                UsedFallback = pronta is null,
                Setup = regra.Setup,
            };
        }
        return null;
    }

    private static bool Usavel(KeywordRule r)
        => r.Enabled && !string.IsNullOrWhiteSpace(r.Keyword) && r.Printers.Any(p => !string.IsNullOrWhiteSpace(p));
}
