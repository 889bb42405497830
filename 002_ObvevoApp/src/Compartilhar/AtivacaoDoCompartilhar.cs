using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace Obvevo.App.Compartilhar;

/// <summary>
/// O Obvevo aberto pelo Compartilhar do Windows (pelo pacote de identidade): os
/// arquivos que vieram. O que chega sem caminho no disco é copiado para uma pasta
/// nova em <see cref="PastaDoCompartilhado"/>.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public static class AtivacaoDoCompartilhar
{
    /// <summary>
    /// Os caminhos recebidos; lista vazia se o Compartilhar não trouxe arquivo, null
    /// se esta abertura não é do Compartilhar.
    /// </summary>
    public static IReadOnlyList<string>? Ler(Action<string> log)
    {
        IActivatedEventArgs? ativacao;
        try
        {
            ativacao = AppInstance.GetActivatedEventArgs();
        }
        catch (Exception erro)
        {
            // Without package identity there is no activation to read: an ordinary start.
            log($"sem ativação para ler (0x{(uint)erro.HResult:X8})");
            return null;
        }
        if (ativacao is not ShareTargetActivatedEventArgs compartilhar)
        {
            return null;
        }

        // The WinRT calls are awaited off this STA thread.
        return Task.Run(() => ReceberAsync(compartilhar.ShareOperation, log)).GetAwaiter().GetResult();
    }

    private static async Task<IReadOnlyList<string>> ReceberAsync(ShareOperation operacao, Action<string> log)
    {
        var caminhos = new List<string>();
        try
        {
            operacao.ReportStarted();
            if (!operacao.Data.Contains(StandardDataFormats.StorageItems))
            {
                log("o Compartilhar não trouxe arquivos");
                return caminhos;
            }

            StorageFolder? copias = null;
            foreach (var item in await operacao.Data.GetStorageItemsAsync())
            {
                if (!string.IsNullOrEmpty(item.Path))
                {
                    caminhos.Add(item.Path);
                }
                else if (item is StorageFile arquivo)
                {
                    // A file with no path on disk (from an app's own storage) is copied out first.
                    if (copias is null)
                    {
                        var pasta = Path.Combine(PastaDoCompartilhado.RaizPadrao, Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(pasta);
                        copias = await StorageFolder.GetFolderFromPathAsync(pasta);
                    }
                    var copia = await arquivo.CopyAsync(copias, arquivo.Name, NameCollisionOption.GenerateUniqueName);
                    caminhos.Add(copia.Path);
                }
            }
            log($"{caminhos.Count} arquivo(s) recebido(s)");
        }
        catch (Exception erro)
        {
            log($"a leitura dos arquivos falhou: 0x{(uint)erro.HResult:X8} {erro.Message}");
        }
        finally
        {
            operacao.ReportCompleted();
        }
        return caminhos;
    }
}
