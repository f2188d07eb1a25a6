namespace ObtaTec.App;

/// <summary>O pedaço de um arquivo que o menu da linha manda imprimir sozinho.</summary>
public enum ParteDoArquivo
{
    /// <summary>Só a primeira página.</summary>
    Capa,
    /// <summary>Tudo menos a primeira página.</summary>
    Miolo,
    /// <summary>As páginas que a pessoa escrever.</summary>
    Escolhida,
}
