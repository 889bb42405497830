using System.ComponentModel;
using System.Diagnostics;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O lado do app do ajudante do monitor virtual: escreve a linha de comando que
/// <see cref="ArgumentosDoAjudante"/> lê, pede ao executor que rode o próprio programa
/// elevado com ela e traduz o código de saída de volta em <see cref="SaidaDoAjudante"/>.
/// </summary>
public sealed class ChamadorDoAjudante
{
    /// <summary>ERROR_CANCELLED: a pessoa disse não ao pedido de permissão do Windows.</summary>
    private const int Cancelado = 1223;

    private readonly Func<string, CancellationToken, Task<int>> _executar;
    private readonly Action<string> _log;

    public ChamadorDoAjudante(Func<string, CancellationToken, Task<int>> executar, Action<string> log)
    {
        _executar = executar;
        _log = log;
    }

    public Task<SaidaDoAjudante> InstalarAsync(TamanhoDoTablet? tablet, string log, CancellationToken ct)
        => ChamarAsync(AcaoDoAjudante.Instalar, tablet, log, ct);

    public Task<SaidaDoAjudante> ReconfigurarAsync(TamanhoDoTablet tablet, string log, CancellationToken ct)
        => ChamarAsync(AcaoDoAjudante.Reconfigurar, tablet, log, ct);

    public Task<SaidaDoAjudante> RemoverAsync(string log, CancellationToken ct)
        => ChamarAsync(AcaoDoAjudante.Remover, null, log, ct);

    /// <summary>O próprio programa de novo, com o pedido de permissão de administrador do Windows.</summary>
    public static ProcessStartInfo PedidoDePermissao(string programa, string argumentos) => new(programa, argumentos)
    {
        UseShellExecute = true,
        Verb = "runas",
    };

    private async Task<SaidaDoAjudante> ChamarAsync(AcaoDoAjudante acao, TamanhoDoTablet? tablet, string log, CancellationToken ct)
    {
        var argumentos = $"{ArgumentosDoAjudante.Marca} {ArgumentosDoAjudante.Verbos[acao]}";
        if (tablet is { } t)
            argumentos += $" --tablet {t.Largura}x{t.Altura}";
        if (acao != AcaoDoAjudante.Remover)
            argumentos += " --interativo";
        argumentos += $" --log \"{log}\"";

        // A failure of the action itself: any code the enum doesn't know means the helper broke.
        var falha = acao == AcaoDoAjudante.Remover ? SaidaDoAjudante.FalhaNaRemocao : SaidaDoAjudante.FalhaNaInstalacao;
        SaidaDoAjudante saida;
        try
        {
            var codigo = await _executar(argumentos, ct).ConfigureAwait(false);
            saida = Enum.IsDefined(typeof(SaidaDoAjudante), codigo) ? (SaidaDoAjudante)codigo : falha;
            _log($"monitor virtual: ajudante {ArgumentosDoAjudante.Verbos[acao]} saiu com {codigo} ({saida})");
        }
        catch (Win32Exception erro) when (erro.NativeErrorCode == Cancelado)
        {
            _log($"monitor virtual: o pedido de permissão para {ArgumentosDoAjudante.Verbos[acao]} foi recusado");
            saida = SaidaDoAjudante.PermissaoRecusada;
        }
        catch (Exception erro) when (erro is not OperationCanceledException)
        {
            _log($"monitor virtual: o ajudante não rodou: {erro.GetType().Name}: {erro.Message}");
            saida = falha;
        }
        return saida;
    }
}
