namespace ObtaTec.Core.Printing;

/// <summary>Andamento da impressão: arquivo N de M, folha X de Y, e a frase para a tela.</summary>
public sealed record PrintProgress(int DocumentIndex, int DocumentCount, string FileName,
    int SheetDone, int SheetTotal, string Message);
