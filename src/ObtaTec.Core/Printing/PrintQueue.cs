using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Fila de lotes: cada pedido comprometido é contado por <see cref="Contains"/>, e os
/// lotes saem em ordem de chegada — o que sobra fica esperando, com contador.
/// </summary>
public sealed class PrintQueue
{
    private readonly HashSet<DocumentItem> _comprometidos = new();
    private readonly Queue<List<DocumentItem>> _lotes = new();

    /// <summary>O item já está comprometido com algum lote?</summary>
    public bool Contains(DocumentItem item) => _comprometidos.Contains(item);

    /// <summary>Lotes aguardando envio — o que a UI mostra como "aguardando".</summary>
    public int LotesEsperando => _lotes.Count;
    /// <summary>Arquivos aguardando envio, somando os lotes.</summary>
    public int ArquivosEsperando => _lotes.Sum(l => l.Count);
    /// <summary>
    /// A batch taken by Proximo but not yet passed to Concluir keeps this false.
    /// </summary>
    public bool Vazia => _comprometidos.Count == 0 && _lotes.Count == 0;

    /// <summary>Compromete os pedidos ainda não vistos como um lote. Devolve os que
    /// acabaram de entrar.</summary>
    public List<DocumentItem> Enfileirar(IEnumerable<DocumentItem> pedidos)
    {
        var entraram = new List<DocumentItem>();
        foreach (var p in pedidos)
        {
            // HashSet.Add returns false for an item already committed, whether in a waiting or an
            // in-flight batch. It also returns false for repeats within this call, so each item
            // enters once.
            if (_comprometidos.Add(p)) entraram.Add(p);
        }
        // An empty batch is never queued, so Proximo never hands out an empty list.
        if (entraram.Count > 0) _lotes.Enqueue(entraram);
        return entraram;
    }

    /// <summary>Próximo lote a enviar, em ordem de chegada (FIFO entre lotes).</summary>
    public List<DocumentItem>? Proximo() => _lotes.Count > 0 ? _lotes.Dequeue() : null;

    /// <summary>O lote terminou: sai do compromisso.</summary>
    public void Concluir(IEnumerable<DocumentItem> lote)
    {
        foreach (var item in lote) _comprometidos.Remove(item);
    }

    /// <summary>Tudo que ainda não foi enviado sai da fila e do compromisso, e é
    /// devolvido ao chamador.</summary>
    public List<DocumentItem> Esvaziar()
    {
        var devolvidos = new List<DocumentItem>();
        while (_lotes.Count > 0)
            foreach (var item in _lotes.Dequeue())
            {
                // Only waiting batches are released here; a batch already taken by Proximo stays
                // committed until Concluir.
                _comprometidos.Remove(item);
                devolvidos.Add(item);
            }
        return devolvidos;
    }

    /// <summary>Solta tudo — lotes e compromissos.</summary>
    public void Limpar()
    {
        _lotes.Clear();
        _comprometidos.Clear();
    }
}
