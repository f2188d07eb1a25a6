using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaTec.Core.Printing;

namespace ObtaTec.Core.Models;

/// <summary>
/// Como um arquivo sai: impressora, papel, lado, cor, encaixe, imposição, páginas e divisões.
/// Gravado em JSON nas configurações e nos trabalhos salvos.
/// </summary>
public sealed class PrintProfile
{
    public string Name { get; set; } = "";
    public string PrinterName { get; set; } = "";
    /// <summary>Nome do papel no driver ("A4"); vazio = padrão.</summary>
    public string PaperSize { get; set; } = "";
    /// <summary>Bandeja; vazia = automática.</summary>
    public string PaperSource { get; set; } = "";
    public Duplex Duplex { get; set; } = Duplex.Simplex;
    /// <summary>Lado usado quando a imposição é livreto.</summary>
    public Duplex BookletDuplex { get; set; } = Duplex.Vertical;
    public ColorMode ColorMode { get; set; } = ColorMode.Grayscale;

    public ScaleMode ScaleMode { get; set; } = ScaleMode.FitToPage;
    /// <summary>Zoom do <see cref="ScaleMode.Custom"/>.</summary>
    public double ZoomPercent { get; set; } = 100;
    public int RenderDpi { get; set; } = 300;

    public ImpositionMode Imposition { get; set; } = ImpositionMode.None;
    public NUpLayout NUp { get; set; } = NUpLayout.One;
    public bool NUpDrawBorder { get; set; }
    /// <summary>Vão entre as células do N-up.</summary>
    public double NUpGapMm { get; set; } = 4;
    /// <summary>Rotação das páginas, múltiplo de 90.</summary>
    public int RotateDegrees { get; set; }
    /// <summary>null = orientação automática; true = sempre retrato; false = sempre paisagem.</summary>
    public bool? ForcePortrait { get; set; }

    public string? WatermarkText { get; set; }
    public double WatermarkOpacityPercent { get; set; } = 20;
    public double WatermarkAngle { get; set; } = -45;

    public int Copies { get; set; } = 1;
    public bool Collate { get; set; } = true;
    /// <summary>Intervalo 1-based (sintaxe do SheetPlanner); vazio = todas.</summary>
    public string PageRange { get; set; } = "";
    public PageParity Parity { get; set; } = PageParity.All;
    /// <summary>Folha em branco ao fim do arquivo, separando um trabalho do outro.</summary>
    public bool InsertSeparatorSheet { get; set; }

    /// <summary>Divisão por impressora; null = desligada (ver CopyPlanner).</summary>
    public List<CopyTarget>? CopyTargets { get; set; }
    /// <summary>Divisão por trechos; null ou vazia = desligada (ver SegmentPlanner).</summary>
    public List<PrintSegment>? Segments { get; set; }

    /// <summary>Tem trechos por página.</summary>
    [JsonIgnore] public bool Dividido => SegmentPlanner.IsSplit(this);

    /// <summary>Cópia completa e independente (listas e trechos inclusos).</summary>
    public PrintProfile Clone() =>
        JsonSerializer.Deserialize<PrintProfile>(JsonSerializer.Serialize(this))!;

    /// <summary>Cópia para UM trabalho já planejado: sem as divisões, que já foram abertas.</summary>
    public PrintProfile CloneForJob()
    {
        var job = Clone();
        job.CopyTargets = null;
        job.Segments = null;
        return job;
    }
}
