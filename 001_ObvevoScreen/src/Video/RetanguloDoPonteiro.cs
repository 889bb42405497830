namespace Obvevo.Screen.Video;

/// <summary>Onde o ponteiro cai na imagem capturada, em pixels; o padrão (tamanho zero) é vazio.</summary>
public readonly record struct RetanguloDoPonteiro(int X, int Y, int Largura, int Altura)
{
    public bool Vazio => Largura <= 0 || Altura <= 0;
}
