namespace ObtaTec.Core.Instructions;

/// <summary>O que a ficha trocou no arquivo e o que ficou para resolver à mão.</summary>
public sealed class ApplyResult
{
    /// <summary>
    /// Both lists start empty. An empty Pending means nothing was left to do by hand.
    /// </summary>
    public List<string> Changed { get; } = new();
    public List<string> Pending { get; } = new();
}
