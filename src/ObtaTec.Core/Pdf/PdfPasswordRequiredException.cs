namespace ObtaTec.Core.Pdf;

/// <summary>O PDF tem senha e ela não foi dada ou está errada.</summary>
public sealed class PdfPasswordRequiredException : Exception
{
    public PdfPasswordRequiredException(string message) : base(message)
    {
    }
}
