namespace Obvevo.Core.Clipboard;

/// <summary>
/// A área de transferência do sistema, como o <see cref="ClipboardUniversal"/> a usa: ler, escrever
/// e, para o envio avulso, escolher o conteúdo dentro da trava e concluir (converter) fora dela.
/// </summary>
public interface IAreaDeTransferencia
{
    /// <summary>Muda a cada vez que o conteúdo da área muda.</summary>
    long Versao { get; }

    LeituraDaArea Ler();

    bool Escrever(string texto);

    /// <summary>Escreve marcando o texto como privado, para o histórico do sistema não guardá-lo.</summary>
    bool EscreverSensivel(string texto);

    ConteudoDaArea.Escolha EscolherParaEnvio();

    LeituraDaArea ConcluirParaEnvio(ConteudoDaArea.Escolha escolha);
}
