using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Obvevo.Core;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace Obvevo.App.Compartilhar;

/// <summary>
/// Mantém o Obvevo no Compartilhar do Windows, registrando de novo a
/// identidade a cada partida quando o pacote ao lado é mais novo (decisão pura
/// em <see cref="DecisaoDoRegistro"/>).
/// </summary>
/// <remarks>
/// O registro tira os pacotes antigos que a decisão mandar e pede ao
/// implantador para registrar o MSIX ao lado, com a pasta do app como local
/// externo.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class RegistroDoPacote
{
    /// <summary>O prazo de cada operação do implantador.</summary>
    private static readonly TimeSpan Prazo = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Confere o pacote de identidade ao começar, e o (re)registra se precisar.
    /// </summary>
    public static async Task ConferirAsync()
    {
        // Any failure, WinRT exceptions included, is only logged, so a broken registration never
        // stops the app from starting.
        try
        {
            await ConferirSemProtecaoAsync().ConfigureAwait(false);
        }
        catch (Exception erro)
        {
            Diagnostico.Escrever("compartilhar: o registro do pacote de identidade falhou: " + Descrever(erro));
        }
    }

    private static async Task ConferirSemProtecaoAsync()
    {
        var caminhoDoApp = Environment.ProcessPath;
        if (string.IsNullOrEmpty(caminhoDoApp))
        {
            // Without the process path there is no folder to look for the MSIX in, so nothing is
            // decided or logged.
            return;
        }

        var pastaDoApp = Path.GetDirectoryName(caminhoDoApp);
        var msix = Path.Combine(pastaDoApp!, "identidade", "Obvevo.Compartilhar.msix");
        var haMsix = File.Exists(msix);
        var versaoDoMsix = haMsix ? IdentidadeDoPacote.VersaoDoMsix(msix) : null;
        // A mismatch is only logged; the MSIX version, not the app's, is what gets registered and
        // reported below.
        if (versaoDoMsix != null && versaoDoMsix != IdentidadeDoPacote.VersaoDoPacote(VersaoDoApp.Atual))
        {
            Diagnostico.Escrever($"compartilhar: o Obvevo.Compartilhar.msix ao lado é a {versaoDoMsix}, e o app é a {VersaoDoApp.Atual}; vale a do pacote");
        }

        // The package manager is only created when there is an MSIX; with none, the decision sees
        // an empty list of registered packages.
        var gerente = haMsix ? new PackageManager() : null;
        var registrados = gerente == null ? new List<PacoteRegistrado>() : Registrados(gerente);

        var decisao = DecisaoDoRegistro.Decidir(
            true,
            haMsix,
            versaoDoMsix,
            pastaDoApp,
            registrados);

        Diagnostico.Escrever("compartilhar: " + decisao.Motivo);
        if (decisao.Acao == AcaoDoRegistro.Nenhuma || gerente == null)
        {
            return;
        }

        foreach (var nomeCompleto in decisao.Remover)
        {
            // Removals run one at a time in the decision's order, and the first failure stops
            // before anything is added.
            var falhaAoRemover = await Esperar(gerente.RemovePackageAsync(nomeCompleto)).ConfigureAwait(false);
            Diagnostico.Escrever(falhaAoRemover == null
                ? "compartilhar: " + nomeCompleto + " removido"
                : "compartilhar: " + nomeCompleto + " NÃO removido: " + falhaAoRemover);

            if (falhaAoRemover != null)
            {
                // Sem o antigo tirado, não dá pra instalar o novo no mesmo nome.
                return;
            }
        }

        // The app folder is the external location of the identity package.
        // ForceUpdateFromAnyVersion lets it replace a package of any version, and the deferral
        // lets the call succeed while the old one is still in use.
        var opcoes = new AddPackageOptions
        {
            ExternalLocationUri = new Uri(pastaDoApp!),
            ForceUpdateFromAnyVersion = true,
            DeferRegistrationWhenPackagesAreInUse = true,
        };

        var registro = gerente.AddPackageByUriAsync(new Uri(msix), opcoes);
        var falha = await Esperar(registro).ConfigureAwait(false);
        if (falha != null)
        {
            Diagnostico.Escrever("compartilhar: o pacote de identidade NÃO foi registrado: " + falha);
            return;
        }

        // False here means the registration was deferred. If reading the result throws, it is
        // taken as registered.
        var confirmado = Ler(() => registro.GetResults().IsRegistered, true);
        Diagnostico.Escrever(confirmado
            ? $"compartilhar: pacote de identidade {versaoDoMsix} registrado; o Obvevo aparece no Compartilhar do Windows"
            : $"compartilhar: pacote de identidade {versaoDoMsix} aceito, com o registro adiado até o pacote antigo sair de uso");
    }

    /// <summary>Os pacotes de identidade registrados DESTE usuário.</summary>
    private static List<PacoteRegistrado> Registrados(PackageManager gerente)
    {
        var encontrados = new List<PacoteRegistrado>();
        // An empty user SID means the current user, so packages of other users never show up here.
        foreach (var pacote in gerente.FindPackagesForUser(string.Empty, "Obvevo.Compartilhar", "CN=Fenteto Servicos Tech"))
        {
            var versao = pacote.Id.Version;
            encontrados.Add(new PacoteRegistrado(
                pacote.Id.FullName,
                new Version(versao.Major, versao.Minor, versao.Build, versao.Revision),
                Ler(() => pacote.EffectiveExternalPath, null)));
        }

        return encontrados;
    }

    /// <summary>
    /// Espera uma operação do implantador com prazo, e devolve null se ela
    /// terminou sem erro, ou o texto do que deu errado se não.
    /// </summary>
    private static async Task<string?> Esperar(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operacao)
    {
        try
        {
            // WaitAsync only stops the wait after Prazo; the deployment operation itself keeps
            // running.
            var resultado = await operacao.AsTask().WaitAsync(Prazo).ConfigureAwait(false);
            // A null ExtendedErrorCode is the only success case.
            return resultado.ExtendedErrorCode is null ? null : Frase(resultado.ExtendedErrorCode.HResult, resultado.ErrorText);
        }
        catch (TimeoutException)
        {
            return $"o prazo de {(int)Prazo.TotalMinutes} minutos acabou";
        }
        catch (Exception erro)
        {
            return Frase(erro.HResult, erro.Message);
        }
    }

    /// <summary>O texto do passo: a frase do Windows e, sempre, o código.</summary>
    private static string Frase(int hresult, string? texto)
    {
        var frase = DecisaoDoRegistro.Explicar(hresult);
        return string.IsNullOrWhiteSpace(texto) ? frase : frase + ". Windows: " + texto.Trim();
    }

    private static string Descrever(Exception erro) => $"0x{(uint)erro.HResult:X8} {erro.Message}";

    /// <summary>
    /// Runs the read and returns seFalhar on any exception, so one bad property never aborts the
    /// caller.
    /// </summary>
    private static T Ler<T>(Func<T> ler, T seFalhar)
    {
        try
        {
            return ler();
        }
        catch (Exception)
        {
            return seFalhar;
        }
    }
}
