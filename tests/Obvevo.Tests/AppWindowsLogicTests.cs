using System.Text.RegularExpressions;
using Obvevo.App.Compartilhar;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.Tests;

public sealed class AppWindowsLogicTests
{
    [Fact]
    public async Task ArgumentosDoAjudanteLeemOQueOChamadorEscreve()
    {
        string? linha = null;
        var chamador = new ChamadorDoAjudante((a, _) => { linha = a; return Task.FromResult(31); }, _ => { });
        var log = @"C:\Users\Ana Maria\obvevo.log";

        var saida = await chamador.InstalarAsync(new TamanhoDoTablet(2388, 1668), log, default);

        // The line split the way the Windows command line splits a quoted path.
        var args = Regex.Matches(linha!, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
        Assert.True(ArgumentosDoAjudante.EAjudante(args));
        Assert.Equal(new ArgumentosDoAjudante(AcaoDoAjudante.Instalar, new TamanhoDoTablet(2388, 1668), true, null, log),
            ArgumentosDoAjudante.Ler(args, out var erro));
        Assert.Null(erro);
        Assert.Equal(SaidaDoAjudante.PermissaoRecusada, saida);
    }

    [Fact]
    public async Task ArgumentoRuimESaidaDesconhecidaViramFalha()
    {
        Assert.Null(ArgumentosDoAjudante.Ler(["--monitor-virtual", "instalar", "--tablet", "grande"], out var erro));
        Assert.Contains("--tablet", erro);

        var chamador = new ChamadorDoAjudante((_, _) => Task.FromResult(99), _ => { });
        Assert.Equal(SaidaDoAjudante.FalhaNaRemocao, await chamador.RemoverAsync("x.log", default));
    }

    [Fact]
    public void DecisaoDoRegistroSoRegistraQuandoAPastaNaoTemOPacote()
    {
        var v2 = new Version(2, 0, 0, 0);
        PacoteRegistrado Em(string pasta, Version v) => new($"Obvevo.Compartilhar_{v}_{pasta}", v, pasta);

        Assert.Equal(AcaoDoRegistro.Nenhuma, DecisaoDoRegistro.Decidir(true, false, null, @"C:\App", []).Acao);
        Assert.Equal(AcaoDoRegistro.Nenhuma, DecisaoDoRegistro.Decidir(true, true, v2, @"C:\App", [Em(@"c:\app\", v2)]).Acao);

        var atualizar = DecisaoDoRegistro.Decidir(true, true, v2, @"C:\App", [Em(@"C:\App", new Version(1, 0, 0, 0))]);
        Assert.Equal(AcaoDoRegistro.Registrar, atualizar.Acao);
        Assert.Empty(atualizar.Remover);

        var mudouDePasta = DecisaoDoRegistro.Decidir(true, true, v2, @"C:\App", [Em(@"D:\Velho", v2)]);
        Assert.Equal(AcaoDoRegistro.Registrar, mudouDePasta.Acao);
        Assert.Equal([Em(@"D:\Velho", v2).NomeCompleto], mudouDePasta.Remover);
    }

    [Fact]
    public void PastaDoCompartilhadoLimpaSoOQuePassouDaValidade()
    {
        var raiz = Directory.CreateTempSubdirectory().FullName;
        var agora = DateTime.UtcNow;
        var velha = Directory.CreateDirectory(Path.Combine(raiz, "velha")).FullName;
        var nova = Directory.CreateDirectory(Path.Combine(raiz, "nova")).FullName;
        Directory.SetLastWriteTimeUtc(velha, agora.AddHours(-2));
        Directory.SetLastWriteTimeUtc(nova, agora.AddMinutes(-10));

        PastaDoCompartilhado.Limpar(raiz, agora);

        Assert.False(Directory.Exists(velha));
        Assert.True(Directory.Exists(nova));
        Directory.Delete(raiz, true);
    }
}
