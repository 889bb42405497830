/*
 * Drives the small window that runs a manual update search from the tray. The window opens already
 * in the searching state, with the installed version as its detail. ProcurarAsync asks
 * AtualizacaoDoApp for a result, then either hands a found version to VersaoNovaAchada and asks to
 * close, or writes the outcome as the message. The window must call Fechou when it closes, so that
 * a search finishing later changes nothing.
 */
namespace Obvevo.App.ViewModels;

using Obvevo.Core.Atualizacao;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

public sealed partial class BuscaPelaBandeja : ObservableObject
{
    private readonly AtualizacaoDoApp _app;
    private bool _fechada;

    public BuscaPelaBandeja(AtualizacaoDoApp app)
    {
        _app = app;

        Detalhe = app.VersaoInstalada;
    }

    public bool MensagemNormal => !EhProblema;

    public event Action<ResultadoDaBusca>? VersaoNovaAchada;
    public event Action? FecharPedido;

    // Uma versão achada é entregue a quem abre a atualização e a janela fecha; os outros desfechos ficam escritos nela até ser fechada.
    public async Task ProcurarAsync()
    {
        var resultado = await _app.ProcurarAMaoAsync();
        // Without this check, a late result would update a closed window and could still raise
        // VersaoNovaAchada, opening the update after the user dismissed the search.
        if (_fechada)
        {
            return;
        }
        Procurando = false;
        switch (resultado.Desfecho)
        {
            // A VersaoNova result without an item, like a SistemaAntigo result without one, falls
            // through to the generic error message.
            case DesfechoDaBusca.VersaoNova when resultado.Item is not null:
                VersaoNovaAchada?.Invoke(resultado);
                FecharPedido?.Invoke();
                break;
            case DesfechoDaBusca.EstaAtualizado:
                Mensagem = AtualizacaoTextos.T(AtualizacaoTextos.EstaAtualizado);
                break;
            case DesfechoDaBusca.SistemaAntigo when resultado.Item is { } queExige:
                // EhProblema is only ever set to true, and each change also raises a change notice
                // for MensagemNormal.
                EhProblema = true;
                Mensagem = AtualizacaoTextos.F("A versão %s precisa de um Windows mais novo que o deste PC.", queExige.Versao.ToString());
                break;
            default:
                EhProblema = true;
                Mensagem = AtualizacaoTextos.T("Não deu para procurar atualizações agora. Tente de novo mais tarde.");
                break;
        }
    }

    [ObservableProperty]
    private bool _procurando = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MensagemNormal))]
    private bool _ehProblema;

    [ObservableProperty]
    private string _mensagem = AtualizacaoTextos.T("Procurando atualizações…");

    [ObservableProperty]
    private string _detalhe = string.Empty;

    public string TituloDaJanela { get; } = AtualizacaoTextos.T(AtualizacaoTextos.TituloDaJanela);

    public string RotuloDoFechar { get; } = CortinaTextos.T("Fechar");

    [RelayCommand]
    private void Fechar() => FecharPedido?.Invoke();

    public void Fechou() => _fechada = true;
}
