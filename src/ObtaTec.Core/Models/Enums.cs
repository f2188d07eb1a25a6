namespace ObtaTec.Core.Models;

/// <summary>Situação do arquivo na lista, da leitura à impressão.</summary>
public enum ItemStatus
{
    /// <summary>Ainda não analisado (ou a análise foi interrompida).</summary>
    Pending,
    Analyzing,
    Ready,
    /// <summary>Pode imprimir, mas o pré-voo tem aviso.</summary>
    Warning,
    /// <summary>Analisado, mas sem impressora escolhida.</summary>
    MissingPrinter,
    Error,
    Printing,
    Printed,
    Cancelled,
}

/// <summary>Cor da impressão. Tudo que não é <see cref="Grayscale"/> sai colorido.</summary>
public enum ColorMode
{
    Grayscale,
    Color,
}

public enum ImpositionMode
{
    None,
    /// <summary>Caderno grampeado a cavalo (livreto).</summary>
    SaddleStitchBooklet,
}

/// <summary>Páginas por folha: o valor é a contagem.</summary>
public enum NUpLayout
{
    One = 1,
    Two = 2,
    Four = 4,
    Six = 6,
    Nine = 9,
}

/// <summary>Encaixe da página na célula (ver SheetComposer).</summary>
public enum ScaleMode
{
    /// <summary>Ajusta à célula, ampliando ou reduzindo.</summary>
    FitToPage,
    /// <summary>Só reduz o que não cabe; nunca amplia.</summary>
    ShrinkToFit,
    /// <summary>Tamanho real (1 pt = 1/72").</summary>
    ActualSize,
    /// <summary>Zoom do perfil (ZoomPercent).</summary>
    Custom,
}

public enum PageParity
{
    All,
    OddOnly,
    EvenOnly,
}

/// <summary>Cor de uma página do PDF, achada pelo ColorAnalyzer.</summary>
public enum PageColor
{
    /// <summary>Não analisada.</summary>
    Unknown,
    Mono,
    Color,
}

/// <summary>Trecho automático: pega sozinho as páginas com cor ou sem cor.</summary>
public enum SegmentAuto
{
    /// <summary>Intervalo escrito à mão.</summary>
    Nenhum,
    ComCor,
    SemCor,
}

/// <summary>Gravidade de um achado do pré-voo, da mais leve à que impede.</summary>
public enum PreflightSeverity
{
    Info,
    Warning,
    Blocking,
}
