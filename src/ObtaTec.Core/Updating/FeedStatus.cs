namespace ObtaTec.Core.Updating;

/// <summary>O resultado de uma consulta ao arquivo de atualização.</summary>
public enum FeedStatus
{
    /// <summary>Nenhum endereço de atualização configurado.</summary>
    SemEndereco,
    /// <summary>Não foi possível ler o arquivo (sem internet, servidor fora do ar, caminho errado).</summary>
    NaoConsegui,
    /// <summary>O arquivo foi lido mas não traz o que deveria.</summary>
    ArquivoInvalido,
    /// <summary>A versão instalada já é a mais nova.</summary>
    Atualizado,
    /// <summary>Há uma versão mais nova publicada.</summary>
    TemNova
}
