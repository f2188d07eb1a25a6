namespace ObtaTec.Core.Pdf;

/// <summary>Abre PDFs para leitura das páginas e desenho.</summary>
public interface IPdfRenderer
{
    /// <summary>Abre o arquivo. Lança <see cref="PdfPasswordRequiredException"/> quando falta a senha
    /// ou ela está errada.</summary>
    IPdfDocument Open(string path, string? password);
}
