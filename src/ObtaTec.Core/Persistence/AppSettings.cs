using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaTec.Core.Costing;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;
using ObtaTec.Core.Preflight;
using ObtaTec.Core.Routing;

namespace ObtaTec.Core.Persistence;

/// <summary>Configurações persistidas do app.</summary>
public sealed class AppSettings
{
    public const int CurrentVersion = 4;

    /// <summary>
    /// A settings file without this field loads as 1, not CurrentVersion. Only CreateDefault stamps
    /// CurrentVersion, so the value tells a seeded file from one written before the field existed.
    /// </summary>
    public int SettingsVersion { get; set; } = 1;

    public string LastPrinter { get; set; } = "";

    /// <summary>
    /// Must equal the name of a profile in Profiles, as the first one seeded by CreateDefault does.
    /// If the two drift apart, ActiveProfile quietly falls back to the first profile.
    /// </summary>
    public string ActiveProfileName { get; set; } = "Apostila A4 - miolo";

    public List<PrintProfile> Profiles { get; set; } = new();

    /// <summary>
    /// CreateDefault replaces this instance with a fully configured one. This initialiser only
    /// covers files that lack the field.
    /// </summary>
    public PrintProfile Defaults { get; set; } = new() { Name = "Padrão" };

    public CostTable CostTable { get; set; } = new();

    public PreflightOptions Preflight { get; set; } = new();

    public PrinterRouter Router { get; set; } = new();

    public string CompanyName { get; set; } = "Gráfica Exemplo";

    /// <summary>
    /// Hex colour text as #RRGGBB.
    /// </summary>
    public string PrimaryColorHex { get; set; } = "#0D47A1";

    public string AccentColorHex { get; set; } = "#FF6B00";

    public bool AnalyzeColorOnImport { get; set; } = true;

    public bool ApplyRoutingOnImport { get; set; } = true;
    /// <summary>Lê o miolo antes de pôr o arquivo na fila para calcular o papel.</summary>
    public bool ReadSheetsOnImport { get; set; } = true;

    public TrayMap Trays { get; set; } = new();

    /// <summary>
    /// Not saved to JSON, only derived on each read. A name with no matching profile falls back to
    /// the first entry, and an empty Profiles list makes this throw.
    /// </summary>
    [JsonIgnore] public PrintProfile ActiveProfile => Profiles.FirstOrDefault(p => p.Name == ActiveProfileName) ?? Profiles.First();

    public KeywordRouter Keywords { get; set; } = new();

    public string UpdateFeedUrl { get; set; } = "";
    public bool CheckUpdateOnStart { get; set; } = true;
    public bool PrintOrderReceipt { get; set; }
    /// <summary>Como a ficha de pedido é impressa quando o "Imprimir ficha" está ligado.</summary>
    public OrderReceiptMode OrderReceiptMode { get; set; } = OrderReceiptMode.PorPedido;

    /// <summary>Caminho da logo da empresa. Opcional.</summary>
    public string? LogoPath { get; set; }
    public string LastImportFolder { get; set; } = "";

    /// <summary>Última pasta onde o operador escolheu um PDF (aba Fila), pré-preenche o seletor de arquivo.</summary>
    public string LastChosenFolder { get; set; } = "";

    /// <summary>Última pasta de sessão onde o PDF impresso foi salvo, vira a sugestão do Salvar como.</summary>
    public string LastSessionFolder { get; set; } = "";

    /// <summary>Último usuário do sistema, pré-preenche Filtrar por.</summary>
    public string LastUserLogin { get; set; } = "";

    /// <summary>Impressora que recebe as cópias a CORES quando se imprime em duas máquinas.</summary>
    public string SplitColorPrinter { get; set; } = "";
    /// <summary>Impressora que recebe as cópias em PRETO E BRANCO na divisão.</summary>
    public string SplitMonoPrinter { get; set; } = "";


    /// <summary>Layout da tabela de pedidos: ordem, largura e visibilidade de cada coluna.</summary>
    public List<GridColumnPref> GridColumns { get; set; } = new();
    /// <summary>Largura da lista de pedidos (px).</summary>
    public double ListWidth { get; set; } = 700;
    /// <summary>Largura vigente do bloco Pré-visualização + Imprimir (px).</summary>
    public double PreviewWidth { get; set; } = 300;
    /// <summary>Largura vigente do painel de configurações (px).</summary>
    public double PanelWidth { get; set; } = 418;
    public bool PreviewCollapsed { get; set; }

    /// <summary>
    /// Use this rather than the bare constructor for a fresh install. new() leaves Profiles empty,
    /// and ActiveProfile then throws; this seeds four profiles and the default router.
    /// </summary>
    public static AppSettings CreateDefault() => new()
    {
        SettingsVersion = CurrentVersion,
        Router = PrinterRouter.CreateDefault(),
        Defaults = new PrintProfile
        {
            Name = "Padrão",
            PaperSize = "A4",
            Duplex = Duplex.Vertical,
            ColorMode = ColorMode.Grayscale,
            ScaleMode = ScaleMode.ShrinkToFit,
            RenderDpi = 300
        },
        Profiles = new List<PrintProfile>
        {
            new()
            {
                // Kept identical to the ActiveProfileName default so a fresh install selects this
                // profile.
                Name = "Apostila A4 - miolo",
                PaperSize = "A4",
                Duplex = Duplex.Vertical,
                ColorMode = ColorMode.Grayscale,
                ScaleMode = ScaleMode.ShrinkToFit,
                RenderDpi = 300
            },
            new()
            {
                Name = "Apostila A5 - caderno grampeado",
                PaperSize = "A4",
                Imposition = ImpositionMode.SaddleStitchBooklet,
                BookletDuplex = Duplex.Vertical,
                ColorMode = ColorMode.Grayscale,
                ScaleMode = ScaleMode.FitToPage,
                RenderDpi = 300
            },
            new()
            {
                Name = "Capa colorida",
                PaperSize = "A4",
                Duplex = Duplex.Simplex,
                ColorMode = ColorMode.Color,
                ScaleMode = ScaleMode.FitToPage,
                RenderDpi = 600
            },
            new()
            {
                Name = "Prova de leitura (2 por folha, rascunho)",
                PaperSize = "A4",
                NUp = NUpLayout.Two,
                NUpDrawBorder = true,
                Duplex = Duplex.Vertical,
                ColorMode = ColorMode.Grayscale,
                ScaleMode = ScaleMode.FitToPage,
                RenderDpi = 200,
                WatermarkText = "PROVA"
            }
        }
    };
}

/// <summary>
/// One entry per grid column, matched by Key. An empty GridColumns list leaves every column at its
/// default layout.
/// </summary>
public sealed class GridColumnPref
{
    public string Key { get; set; } = "";
    public bool Visible { get; set; } = true;
    public int Order { get; set; } = -1; // -1 = padrão
    public double Width { get; set; }
}
