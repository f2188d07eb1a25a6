using System.Drawing;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Pdf;

/// <summary>Um PDF aberto.</summary>
public interface IPdfDocument : IDisposable
{
    int PageCount { get; }

    /// <summary>Tamanho e orientação de cada página, na ordem do arquivo.</summary>
    IReadOnlyList<PdfPageInfo> Pages { get; }

    /// <summary>Desenha a página num bitmap de widthPx x heightPx (já na orientação final), girada
    /// rotateQuarters x 90° no sentido horário; grayscale tira a cor; forPrinting usa o modo de impressão.</summary>
    Bitmap RenderPage(int pageIndex, int widthPx, int heightPx, int rotateQuarters, bool grayscale, bool forPrinting);
}
