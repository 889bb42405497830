/*
 * Four opening cases for the Novidades view; JaVista is 0, so it is the enum default.
 */
namespace Obvevo.Core.Novidades;

public enum AberturaDasNovidades
{
    JaVista,
    InstalacaoNova,
    SoAAtual,
    DesdeAUltimaVista,
}
