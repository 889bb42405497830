namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O que o ajudante do monitor virtual pede ao Windows: registro, arquivos e as chamadas de
/// driver e dispositivo. Os códigos devolvidos são os do Windows (0 deu certo).
/// </summary>
public interface ISistemaDoMonitorVirtual
{
    ArquiteturaDoPc Arquitetura { get; }

    bool Administrador { get; }

    /// <summary>A pasta do Obvevo onde ficam a configuração do VDD e a cópia do pacote.</summary>
    string PastaDaConfiguracao { get; }

    MarcaDoObvevo? LerMarca();

    void GravarMarca(MarcaDoObvevo marca);

    void ApagarMarca();

    IReadOnlyList<DispositivoVdd> DispositivosDoVdd();

    void RecriarPasta(string pasta);

    void ApagarPasta(string pasta);

    void Copiar(string de, string para);

    void Gravar(string arquivo, string texto);

    /// <summary>O conteúdo do arquivo, ou null quando ele não existe.</summary>
    string? LerTexto(string arquivo);

    /// <summary>Se existe a chave do VDD (<c>HKLM\SOFTWARE\MikeTheTech\VirtualDisplayDriver</c>).</summary>
    bool ChaveDoVddExiste();

    /// <summary>O VDDPATH da chave do VDD, ou null.</summary>
    string? CaminhoDoVdd();

    void GravarCaminhoDoVdd(string pasta);

    void ApagarChaveDoVdd();

    /// <summary>Se o pacote publicado (oemNN.inf) ainda é o do VDD.</summary>
    bool PacotePublicadoEDoVdd(string publicado);

    int PublicarPacote(string inf, bool interativo, out string publicado, out bool jaExistia);

    int RemoverPacote(string publicado);

    int CriarDispositivo(string idDeHardware, out string instancia);

    int RemoverDispositivo(string instancia, out bool precisaReiniciar);

    int InstalarDriver(string idDeHardware, string inf, bool interativo, out bool precisaReiniciar);
}
