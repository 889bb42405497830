using System.Collections.ObjectModel;
using Obvevo.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>
/// A lista dos aparelhos que a licença conhece quando o servidor reporta o limite cheio, e o caminho
/// que um deles segue para ser trocado, sem o usuário ter de abrir o site.
/// </summary>
public sealed partial class TrocaDeAparelho : ViewModelBase
{
    private readonly Func<string, SeatReplacement, Task> _trocar;
    private readonly Action<string> _abrirNoNavegador;
    private readonly TimeProvider _tempo;
    /// <summary>
    /// This is null whenever no list is on screen. ConfirmarAsync does nothing until Mostrar has
    /// filled a list and stored the serial.
    /// </summary>
    private string? _serial;
    /// <summary>
    /// Limpar does not clear this, so the last confirmed e-mail is still offered after a new list
    /// arrives.
    /// </summary>
    private string _ultimoEmail = string.Empty;

    /// <param name="trocar">Remove a vaga escolhida e ativa este aparelho em seguida.</param>
    /// <param name="abrirNoNavegador">Abre a página de aparelhos para quem prefere gerenciar lá.</param>
    public TrocaDeAparelho(Func<string, SeatReplacement, Task> trocar, Action<string> abrirNoNavegador, TimeProvider? tempo = null)
    {
        _trocar = trocar;
        _abrirNoNavegador = abrirNoNavegador;
        _tempo = tempo ?? TimeProvider.System;

        // A janela mostra e esconde a seção pelos bools que dependem da quantidade de aparelhos.
        Aparelhos.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TemLista));
            OnPropertyChanged(nameof(Visivel));
        };
    }

    public ObservableCollection<AparelhoDaLicenca> Aparelhos { get; } = [];

    [ObservableProperty] private string _titulo = string.Empty;

    /// <summary>O aviso de quantas trocas restam, ou vazio quando o servidor mandou nenhum número.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemRestantes))]
    private string _restantes = string.Empty;

    public bool TemLista => Aparelhos.Count > 0;
    public bool TemRestantes => Restantes.Length > 0;
    /// <summary>
    /// TemLista changes are announced by the CollectionChanged handler, and Gerenciavel's by its
    /// attribute. Both are needed for the view to see Visivel change.
    /// </summary>
    public bool Visivel => TemLista || Gerenciavel;

    /// <summary>Quem pode ver os aparelhos da conta sem gastar o contador de troca.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Visivel))]
    private bool _gerenciavel;

    /// <summary>Há uma troca ou uma ativação no ar: a lista não aceita nada até a rodada terminar.</summary>
    [ObservableProperty] private bool _ocupado;

    /// <summary>O caminho até a página da licença, no idioma em que o app está aberto.</summary>
    public string GerenciarNoSite => LicencaTextos.T("Também dá para gerenciar em obvevo.com/aparelhos");

    /// <summary>
    /// Abre a lista com o que o servidor respondeu, se ela serve para a troca na tela, ou põe na vaga
    /// que estava sendo confirmada o motivo de a troca ter sido recusada.
    /// </summary>
    /// <param name="serial">A chave cuja ativação falhou. O botão de remover ativa com ela, não com o que a caixa mostra depois.</param>
    /// <returns>Se a lista ficou na tela.</returns>
    public bool Mostrar(LicenseException erro, string serial)
    {
        // LimitReached with no seats keeps Gerenciavel true, so the section stays visible with only
        // the site link. ReplaceTargetInvalid with no seats hides the section entirely. Both return
        // false because no list is shown.
        switch (erro.Motivo)
        {
            case LicenseFailure.LimitReached:
                if (erro.Aparelhos.Count == 0)
                {
                    Limpar();
                    Gerenciavel = true;
                    return false;
                }
                break;

            case LicenseFailure.ReplaceTargetInvalid:
                if (erro.Aparelhos.Count == 0)
                {
                    Limpar();
                    return false;
                }
                break;

            // A troca foi recusada: o motivo fica na vaga que estava sendo confirmada.
            case LicenseFailure.ReplacementLimit:
                // PedirConfirmacao leaves at most one row Confirmando. If none is, the message has
                // no row to go on, so the list is dropped.
                var confirmando = Aparelhos.FirstOrDefault(a => a.Confirmando);
                if (confirmando is null)
                {
                    Limpar();
                    return false;
                }
                // The current list and _serial are kept. The serial argument is not stored on this
                // path.
                confirmando.Erro = LicencaTextos.Erro(erro);
                return true;

            default:
                Limpar();
                return false;
        }

        _serial = serial;
        Preencher(erro);
        Gerenciavel = true;
        return true;
    }

    public void Limpar()
    {
        Aparelhos.Clear();
        Titulo = string.Empty;
        Restantes = string.Empty;
        Gerenciavel = false;
        _serial = null;
    }

    private void Preencher(LicenseException erro)
    {
        // The clock is read once for all rows, so every detail is measured from the same instant.
        var agora = _tempo.GetUtcNow();
        var fusoLocal = _tempo.LocalTimeZone;

        Aparelhos.Clear();
        foreach (var vaga in erro.Aparelhos)
            Aparelhos.Add(new AparelhoDaLicenca(this, vaga, LicencaTextos.Detalhe(vaga, agora, fusoLocal)));

        Titulo = LicencaTextos.Titulo(erro.Aparelhos.Count);
        Restantes = LicencaTextos.Restantes(erro.TrocasRestantes);
    }

    internal void PedirConfirmacao(AparelhoDaLicenca escolhido)
    {
        // While a request runs, the confirming row can't be switched, so a rejection lands on the
        // row that was sent.
        if (Ocupado)
            return;

        foreach (var vaga in Aparelhos)
        {
            // Every other row loses its confirmation and its old error, which keeps a single
            // confirmation open.
            vaga.Confirmando = ReferenceEquals(vaga, escolhido);
            vaga.Erro = string.Empty;
        }

        // A confirmação oferece o último e-mail digitado só quando a caixa desta vaga está vazia.
        if (escolhido.Email.Length == 0)
            escolhido.Email = _ultimoEmail;
    }

    internal void Cancelar(AparelhoDaLicenca aparelho)
    {
        aparelho.Confirmando = false;
        aparelho.Erro = string.Empty;
    }

    internal async Task ConfirmarAsync(AparelhoDaLicenca aparelho)
    {
        // EmailValido is checked again because this method can be called without going through the
        // command's CanExecute.
        if (Ocupado || _serial is null || !aparelho.EmailValido)
            return;

        // The trimmed text is both remembered and sent, while the box keeps what was typed.
        _ultimoEmail = aparelho.Email.Trim();
        aparelho.Erro = string.Empty;
        Ocupado = true;
        try
        {
            await _trocar(_serial, new SeatReplacement(aparelho.ActivationId, _ultimoEmail));
        }
        finally
        {
            // This runs even when _trocar throws, so the list is not left busy. The exception
            // still reaches the caller.
            Ocupado = false;
        }
    }

    [RelayCommand]
    private void AbrirSite() => _abrirNoNavegador(LicencaTextos.EnderecoNoIdioma);
}

/// <summary>Uma vaga que a licença conhece, do jeito que a janela da chave desenha.</summary>
public sealed partial class AparelhoDaLicenca : ObservableObject
{
    private readonly TrocaDeAparelho _dono;

    /// <summary>O texto da vaga: nome, plataforma, gerência e quando foi usado pela última vez.</summary>
    public string Nome { get; }
    public string Detalhe { get; }

    /// <summary>O que a confirmação pergunta: o nome entrega qual das vagas é.</summary>
    public string Pergunta { get; }

    public string RotuloRemover => LicencaTextos.T("Remover e ativar aqui");
    public string RotuloEmail => LicencaTextos.T("Para remover, confirme o e-mail da compra");
    public string DicaDoEmail => LicencaTextos.T("E-mail da compra");
    public string RotuloConfirmar => LicencaTextos.T("Confirmar");
    public string RotuloCancelar => LicencaTextos.T("Cancelar");

    /// <summary>O id da vaga ativa: é assim que o servidor sabe qual aparelho tirar.</summary>
    public string ActivationId { get; }

    [ObservableProperty]
    private bool _confirmando;

    /// <summary>
    /// Atualizado pelo aviso de uma troca recusada e apagado quando a vaga volta a ser escolhida.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErro))]
    private string _erro = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmarCommand))]
    private string _email = string.Empty;

    public bool TemErro => Erro.Length > 0;
    /// <summary>
    /// Any text containing an '@', such as "a@b", passes. The check runs on the untrimmed box text.
    /// </summary>
    public bool EmailValido => Email.Contains('@', StringComparison.Ordinal);

    internal AparelhoDaLicenca(TrocaDeAparelho dono, LicenseSeat vaga, string detalhe)
    {
        _dono = dono;
        ActivationId = vaga.ActivationId;
        Nome = LicencaTextos.Nome(vaga);
        Detalhe = detalhe;
        // Pergunta is built once here, unlike the Rotulo getters, which call LicencaTextos.T on
        // every read.
        Pergunta = LicencaTextos.F("Remover %s? A vaga é liberada na hora; ele para de funcionar na próxima vez que conferir a licença.", Nome);
    }

    [RelayCommand]
    private void Remover() => _dono.PedirConfirmacao(this);

    [RelayCommand]
    private void Cancelar() => _dono.Cancelar(this);

    // O botão de confirmar só fica ativo com um e-mail que tenha '@', conferido a cada digitada.
    [RelayCommand(CanExecute = nameof(EmailValido))]
    private Task ConfirmarAsync() => _dono.ConfirmarAsync(this);
}
