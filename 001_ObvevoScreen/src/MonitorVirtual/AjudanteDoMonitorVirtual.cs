using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O tablet como segundo monitor: o driver de exibição virtual MttVDD fica no PC, com a resolução do tablet.
/// Tudo roda elevado, e o que não conclui se desfaz na ordem inversa.
/// </summary>
public sealed class AjudanteDoMonitorVirtual {
    readonly ISistemaDoMonitorVirtual _s;
    readonly Action<string> _registrar;

    public AjudanteDoMonitorVirtual(ISistemaDoMonitorVirtual sistema, Action<string> registrar) {
        _registrar = registrar;
        _s = sistema;
    }

    public SaidaDoAjudante Instalar(PedidoDeInstalacao pedido) {
        var driver = ManifestoDoVdd.Para(_s.Arquitetura);
        _registrar($"instalar: VDD 25.7.23 ({_s.Arquitetura}), pacote em {pedido.PastaDoPacote}, "
            + "tablet " + (pedido.Tablet?.ToString() ?? "desconhecido") + ", " + (pedido.Interativo
                ? "o Windows pode perguntar"
                : "sem perguntas"));

        if (!_s.Administrador) {
            _registrar("o ajudante rodou sem administrador; o app o lança com o pedido de permissão do Windows");
            return SaidaDoAjudante.SemAdministrador;
        }

        if (driver is null) {
            _registrar("não há pacote do VDD para esta arquitetura");
            return SaidaDoAjudante.ArquiteturaNaoSuportada;
        }

        var marca = _s.LerMarca();
        var vdds = _s.DispositivosDoVdd();

        // Any state not listed here, such as no VDD at all, falls through to a fresh install.
        switch (OfertaDoMonitorVirtual.Estado(marca, vdds)) {
            case EstadoDoMonitorVirtual.DoObvevo:
                _registrar("já instalado pelo Obvevo (" + marca.Dispositivo + "); nada a fazer");
                return SaidaDoAjudante.Pronto;
            case EstadoDoMonitorVirtual.DaPessoa:
                // O Obvevo usa o monitor que já existe e não instala outro.
                _registrar("este PC já tem o VDD (" + Lista(vdds) + "), e não foi o Obvevo que instalou: o "
                    + "Obvevo usa o monitor dele e não instala outro");
                return SaidaDoAjudante.VddDaPessoa;
            case EstadoDoMonitorVirtual.DaPessoaSemDriver:
                // Um VDD sem driver que não é do Obvevo: não é mexido, e nenhum outro é instalado ao lado.
                _registrar("este PC tem um VDD sem driver que o Obvevo não criou (" + Lista(vdds) + "): uma "
                    + "instalação anterior que falhou; o Obvevo não mexe nele nem instala outro");
                return SaidaDoAjudante.VddDaPessoaSemDriver;
            case EstadoDoMonitorVirtual.SobraDoObvevo:
                _registrar("a marca do Obvevo aponta " + marca.Dispositivo + ", que não existe mais: instala "
                    + "de novo");
                break;
        }

        // O pacote tem que bater com o que a versão publica.
        var conferencia = ManifestoDoVdd.Conferir(pedido.PastaDoPacote, driver);
        if (conferencia is not ConferenciaDoPacote.Ok) {
            _registrar("o pacote não confere: " + Descrever(conferencia));
            // A missing file maps to PacoteAusente. Any other mismatch maps to PacoteAlterado.
            return conferencia is ConferenciaDoPacote.Falta
                ? SaidaDoAjudante.PacoteAusente
                : SaidaDoAjudante.PacoteAlterado;
        }

        // Each undo step is pushed only after its action succeeds, and Desfazer pops them in
        // reverse. The folder deletion is pushed first, so it runs last, after the package and
        // device are gone.
        var desfazer = new Stack<(string Passo, Func<int> Voltar)>();
        try {
            var pasta = _s.PastaDaConfiguracao;
            var copiaDoPacote = Path.Combine(pasta, "pacote");
            _s.RecriarPasta(pasta);
            desfazer.Push(("apagar " + pasta, () => { _s.ApagarPasta(pasta); return 0; }));

            foreach (var arquivo in driver)
                _s.Copiar(Path.Combine(pedido.PastaDoPacote, arquivo.Nome), Path.Combine(copiaDoPacote, arquivo.Nome));
            // The copy is checked again because the copy is what gets published, not the source
            // folder that passed the check above.
            conferencia = ManifestoDoVdd.Conferir(copiaDoPacote, driver);
            if (conferencia is not ConferenciaDoPacote.Ok) {
                _registrar("a cópia do pacote não confere: " + Descrever(conferencia));
                Desfazer(desfazer);
                return SaidaDoAjudante.PacoteAlterado;
            }

            _s.Gravar(Path.Combine(pasta, "vdd_settings.xml"), ConfiguracaoDoVdd.Gerar(
                pedido.Tablet, Array.Empty<TamanhoDoTablet>()));
            _registrar("configuração: 1 monitor, preferida " + ConfiguracaoDoVdd.Resolucoes(pedido.Tablet,
                Array.Empty<TamanhoDoTablet>())[0] + " a " + ConfiguracaoDoVdd.Hz + " Hz, "
                + ConfiguracaoDoVdd.Resolucoes(pedido.Tablet, Array.Empty<TamanhoDoTablet>()).Count + " resoluções");

            // A chave do driver aponta para a pasta do Obvevo quando não existe ou já é a nossa.
            var chaveDoVddNossa = !_s.ChaveDoVddExiste()
                || marca is { ChaveDoVddNossa: true } && MesmoCaminho(_s.CaminhoDoVdd(), pasta);
            // && binds tighter than ||. The key counts as ours when it does not exist, or when the
            // mark recorded it as ours and it still points to this folder.
            if (chaveDoVddNossa) {
                _s.GravarCaminhoDoVdd(pasta);
                desfazer.Push(("apagar a chave do VDD", () => { _s.ApagarChaveDoVdd(); return 0; }));
            }
            else {
                _registrar("HKLM\\SOFTWARE\\MikeTheTech\\VirtualDisplayDriver já existe (VDDPATH=" + (_s.CaminhoDoVdd()
                    ?? "-") + "): fica como está, e o driver usa a configuração de lá");
            }

            var inf = Path.Combine(copiaDoPacote, "MttVDD.inf");
            var codigo = _s.PublicarPacote(inf, pedido.Interativo, out var publicado, out var pacoteJaExistia);
            if (codigo != 0) {
                _registrar("o Windows recusou o pacote: " + ErrosDoWindows.Descrever(codigo));
                Desfazer(desfazer);
                return ErrosDoWindows.SaidaDaInstalacao(codigo);
            }

            // O mesmo pacote publicado antes pelo próprio Obvevo continua sendo dele.
            if (pacoteJaExistia && marca is { PacoteJaExistia: false }
                        && string.Equals(marca.PacotePublicado, publicado, StringComparison.OrdinalIgnoreCase)) {
                // This clears the flag when the store already had the package only because an
                // earlier Obvevo install published it under the same name. The undo step and
                // Remover then still take it out.
                pacoteJaExistia = false;
            }
            _registrar("pacote no repositório de drivers: " + publicado + (pacoteJaExistia
                ? " (já estava lá antes do Obvevo: não sai na remoção)"
                : ""));
            // An undo step is pushed only for a package that was not in the store before.
            // Otherwise a later failure would remove a package that predates the Obvevo.
            if (!pacoteJaExistia)
                desfazer.Push(("tirar " + publicado, () => _s.RemoverPacote(publicado)));

            codigo = _s.CriarDispositivo("Root\\MttVDD", out var instancia);
            if (codigo != 0) {
                _registrar("não criou o dispositivo Root\\MttVDD: "
                    + ErrosDoWindows.Descrever(codigo));
                Desfazer(desfazer);
                return ErrosDoWindows.SaidaDaInstalacao(codigo);
            }
            _registrar("dispositivo " + instancia + " criado");
            // This is pushed after the package removal, so it pops first: the device is removed
            // while its package is still in the store.
            desfazer.Push(("remover " + instancia, () => _s.RemoverDispositivo(instancia, out _)));

            codigo = _s.InstalarDriver("Root\\MttVDD", inf, pedido.Interativo,
                out var precisaReiniciar);
            if (codigo != 0) {
                _registrar("o driver não instalou em " + instancia + ": " + ErrosDoWindows.Descrever(codigo));
                Desfazer(desfazer);
                return ErrosDoWindows.SaidaDaInstalacao(codigo);
            }

            // The mark is written only once every step has succeeded, and Remover relies on it. If
            // writing it throws, the catch below undoes every pushed step.
            _s.GravarMarca(new MarcaDoObvevo(instancia, publicado, pacoteJaExistia, chaveDoVddNossa,
                pasta, "25.7.23", pedido.PastaDoApp));
            _registrar("monitor virtual instalado" + (precisaReiniciar
                ? "; o Windows pede reinício para terminar"
                : ""));
            return precisaReiniciar ? SaidaDoAjudante.ProntoReiniciar : SaidaDoAjudante.Pronto;
        }
        catch (Exception erro) {
            _registrar("falhou no meio: " + erro.GetType().Name + ": " + erro.Message);
            Desfazer(desfazer);
            return SaidaDoAjudante.FalhaNaInstalacao;
        }
    }

    /// <summary>
    /// Grava a configuração de novo, para o monitor passar a ser dimensionado para o tablet atual, e
    /// reinstala o driver no dispositivo que já existe. As resoluções dos tablets de antes ficam na lista.
    /// </summary>
    public SaidaDoAjudante Reconfigurar(PedidoDeInstalacao pedido) {
        _registrar("reconfigurar: VDD 25.7.23 (" + _s.Arquitetura + "), "
            + "tablet " + (pedido.Tablet?.ToString() ?? "desconhecido") + ", " + (pedido.Interativo
                ? "o Windows pode perguntar"
                : "sem perguntas"));
        if (!_s.Administrador) {
            _registrar("o ajudante rodou sem administrador; o app o lança com o pedido de permissão do Windows");
            return SaidaDoAjudante.SemAdministrador;
        }

        // Unlike Instalar, reconfiguring needs a plausible tablet size. A null or implausible size
        // stops here before anything is touched.
        if (pedido.Tablet is not { Plausivel: true } tablet) {
            _registrar("reconfigurar sem o tamanho do tablet: nada a pôr no lugar");
            return SaidaDoAjudante.ArgumentosInvalidos;
        }

        var driver = ManifestoDoVdd.Para(_s.Arquitetura);
        if (driver is null) {
            _registrar("não há pacote do VDD para esta arquitetura");
            return SaidaDoAjudante.ArquiteturaNaoSuportada;
        }

        // A configuração que estava, para voltar se a reinstalação falhar.
        var configuracaoAntiga = "";
        // This stays null when no configuration file existed. Restaurar then leaves the new file
        // in place.
        string? antes = null;
        var configuracaoTocada = false;
        try {
            var marca = _s.LerMarca();
            var vdds = _s.DispositivosDoVdd();
            // Without a mark, or when the mark's device is not up, this becomes a full install
            // with all of Instalar's checks and undo.
            if (marca is null || OfertaDoMonitorVirtual.Estado(marca, vdds) != EstadoDoMonitorVirtual.DoObvevo) {
                _registrar("o VDD do Obvevo não está de pé: é uma instalação, já com o tablet");
                return Instalar(pedido);
            }

            // Só a configuração na pasta do Obvevo, para onde a chave do VDD aponta, é regravada.
            var pasta = _s.PastaDaConfiguracao;
            var caminho = _s.CaminhoDoVdd();
            if (!MesmoCaminho(marca.Pasta, pasta) || !MesmoCaminho(caminho, pasta)) {
                _registrar("o driver lê a configuração de " + (caminho ?? "-") + ", e não de " + pasta + ": ela não "
                    + "é do Obvevo, e fica como está");
                return SaidaDoAjudante.VddDaPessoa;
            }

            configuracaoAntiga = Path.Combine(pasta, "vdd_settings.xml");
            antes = _s.LerTexto(configuracaoAntiga);
            var manter = ConfiguracaoDoVdd.TabletsDe(antes);
            var agora = ConfiguracaoDoVdd.Resolucoes(pedido.Tablet, manter);
            // This excludes the current tablet's resolution and is used only for the log line.
            var lembrados = agora.Where(r => r != tablet && manter.Contains(r)).ToList();
            // This is set before the write, so a write that throws part-way still gets the old
            // content restored.
            configuracaoTocada = true;
            _s.Gravar(configuracaoAntiga, ConfiguracaoDoVdd.Gerar(pedido.Tablet, manter));
            _registrar("configuração regravada: preferida " + tablet + " a " + ConfiguracaoDoVdd.Hz + " Hz, "
                + agora.Count + " resoluções" + (lembrados.Count > 0
                ? "; ficam as dos tablets de antes (" + string.Join(", ", lembrados) + ")"
                : ""));

            // Com outro VDD no PC, o driver não é reinstalado: a configuração nova vale no próximo reinício.
            var outros = vdds.Where(d => !OfertaDoMonitorVirtual.MesmaInstancia(d.Instancia, marca.Dispositivo)).ToList();
            // This returns with the new configuration kept and nothing restored. The other VDD's
            // device is never reinstalled.
            if (outros.Count > 0) {
                _registrar("este PC tem outro VDD (" + Lista(outros) + "): reinstalar o driver o reiniciaria também, e "
                    + "o Obvevo não mexe nele; a configuração nova vale no próximo reinício do PC");
                return SaidaDoAjudante.ProntoReiniciar;
            }

            // A cópia do pacote é o que o Windows vai ler ao reinstalar o driver.
            var copia = Path.Combine(pasta, "pacote");
            var conferencia = ManifestoDoVdd.Conferir(copia, driver);
            if (conferencia is not ConferenciaDoPacote.Ok) {
                _registrar("a cópia do pacote em " + copia + " não confere (" + Descrever(conferencia) + "): o driver "
                    + "não é reinstalado, e a configuração nova vale no próximo reinício do PC");
                return SaidaDoAjudante.ProntoReiniciar;
            }

            var codigo = _s.InstalarDriver("Root\\MttVDD",
                Path.Combine(copia, "MttVDD.inf"), pedido.Interativo, out var precisaReiniciar);
            if (codigo != 0) {
                _registrar("o driver não reinstalou em " + marca.Dispositivo + ": " + ErrosDoWindows.Descrever(codigo));
                // Only the configuration file is rolled back. The device and package stay as they
                // were.
                Restaurar(configuracaoAntiga, antes);
                return ErrosDoWindows.SaidaDaInstalacao(codigo);
            }

            _registrar("monitor virtual " + marca.Dispositivo + " reiniciado com a configuração nova"
                + (precisaReiniciar ? "; o Windows pede reinício para terminar" : ""));
            return precisaReiniciar ? SaidaDoAjudante.ProntoReiniciar : SaidaDoAjudante.Pronto;
        }
        catch (Exception erro) {
            _registrar("a reconfiguração falhou: " + erro.GetType().Name + ": " + erro.Message);
            if (configuracaoTocada) Restaurar(configuracaoAntiga, antes);
            return SaidaDoAjudante.FalhaNaInstalacao;
        }
    }

    // Quando a reconfiguração não conclui, a configuração de antes volta ao arquivo; sem ela, a nova fica.
    void Restaurar(string arquivo, string? antes) {
        // A null previous content means there was no file to go back to. The new configuration is
        // kept.
        if (antes is null) {
            _registrar("não havia configuração antes: a nova fica");
            return;
        }

        try {
            _s.Gravar(arquivo, antes);
            _registrar("desfeito: a configuração de antes voltou");
        }
        catch (Exception erro) {
            _registrar("desfazer a configuração falhou: " + erro.GetType().Name + ": " + erro.Message);
        }
    }

    public SaidaDoAjudante Remover() {
        _registrar("remover");
        if (!_s.Administrador) {
            _registrar("o ajudante rodou sem administrador");
            return SaidaDoAjudante.SemAdministrador;
        }

        try {
            var marca = _s.LerMarca();
            var vdds = _s.DispositivosDoVdd();
            if (marca is null) {
                if (vdds.Count > 0) {
                    _registrar("o VDD deste PC (" + Lista(vdds) + ") não foi instalado pelo Obvevo: fica");
                    return SaidaDoAjudante.NaoFoiOObvevo;
                }

                _registrar("nada do Obvevo instalado");
                return SaidaDoAjudante.NadaARemover;
            }

            var precisaReiniciar = false;
            // The first failed device removal returns before the package, key, folder and mark are
            // touched, so a retry still has the mark.
            foreach (var achado in vdds) {
                if (!OfertaDoMonitorVirtual.MesmaInstancia(achado.Instancia, marca.Dispositivo)) {
                    _registrar(achado.Instancia + " é outro VDD, de quem o instalou: fica");
                    continue;
                }

                var codigo = _s.RemoverDispositivo(achado.Instancia, out var reiniciar);
                if (codigo != 0) {
                    _registrar("não removeu " + achado.Instancia + ": " + ErrosDoWindows.Descrever(codigo));
                    return SaidaDoAjudante.FalhaNaRemocao;
                }

                precisaReiniciar |= reiniciar;
                _registrar("dispositivo " + achado.Instancia + " removido"
                    + (reiniciar ? " (o Windows pede reinício)" : ""));
            }

            var pacoteLimpo = true;
            // PacoteJaExistia means the package predates the Obvevo. An empty name means no
            // package was recorded.
            if (!marca.PacoteJaExistia && marca.PacotePublicado.Length > 0) {
                // oemNN.inf é reaproveitado: só sai se ainda for o pacote do VDD.
                if (!_s.PacotePublicadoEDoVdd(marca.PacotePublicado)) {
                    _registrar(marca.PacotePublicado + " não é mais o pacote do VDD: fica");
                }
                else {
                    var codigo = _s.RemoverPacote(marca.PacotePublicado);
                    if (codigo == 0)
                        _registrar("pacote " + marca.PacotePublicado + " tirado do repositório de drivers");
                    else if (ErrosDoWindows.Normalizar(codigo) == 0xE000023D)
                        _registrar(marca.PacotePublicado + " está em uso por outro dispositivo: fica");
                    else {
                        _registrar("não tirou " + marca.PacotePublicado + ": " + ErrosDoWindows.Descrever(codigo));
                        pacoteLimpo = false;
                    }
                }
            }

            // A chave do driver só sai se o Obvevo a criou e ela ainda aponta para a pasta dele.
            if (marca.ChaveDoVddNossa && MesmoCaminho(_s.CaminhoDoVdd(), marca.Pasta)) {
                _s.ApagarChaveDoVdd();
                _registrar("chave do VDD apagada");
            }

            // Só a pasta do Obvevo é apagada, mesmo que a marca aponte outra.
            if (MesmoCaminho(marca.Pasta, _s.PastaDaConfiguracao)) {
                _s.ApagarPasta(marca.Pasta);
            }
            else {
                _registrar("a marca aponta a pasta " + marca.Pasta + ", que não é a do Obvevo: fica");
            }

            // A marca só sai com o pacote removido, para uma nova tentativa ainda saber o que tirar.
            if (pacoteLimpo)
                _s.ApagarMarca();

            _registrar(pacoteLimpo ? "monitor virtual removido" : "monitor virtual removido, com sobras (ver acima)");
            // Leftovers take precedence over the restart request when choosing the outcome.
            return !pacoteLimpo ? SaidaDoAjudante.RemovidoComSobras
                : precisaReiniciar ? SaidaDoAjudante.ProntoReiniciar
                : SaidaDoAjudante.Pronto;
        }
        catch (Exception erro) {
            _registrar("a remoção falhou: " + erro.GetType().Name + ": " + erro.Message);
            return SaidaDoAjudante.FalhaNaRemocao;
        }
    }

    /// <summary>
    /// Every step runs even when an earlier one fails. A nonzero code or an exception is only
    /// logged, and the stack is empty afterwards.
    /// </summary>
    void Desfazer(Stack<(string Passo, Func<int> Voltar)> passos) {
        while (passos.TryPop(out var passo)) {
            try {
                var codigo = passo.Voltar();
                _registrar(codigo == 0
                    ? "desfeito: " + passo.Passo
                    : "desfazer " + passo.Passo + " falhou: " + ErrosDoWindows.Descrever(codigo));
            }
            catch (Exception erro) {
                _registrar("desfazer " + passo.Passo + " falhou: " + erro.GetType().Name + ": " + erro.Message);
            }
        }
    }

    /// <summary>
    /// A null on either side is never equal. Case and one trailing separator are ignored, so
    /// "C:\X\" equals "c:\x".
    /// </summary>
    static bool MesmoCaminho(string? a, string? b)
        => a is not null && b is not null
            && string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Marks devices that are not present or have no driver, for log lines only.
    /// </summary>
    static string Lista(IReadOnlyList<DispositivoVdd> vdds)
        => string.Join(", ", vdds.Select(d => d.Instancia + (d.Presente ? "" : " (ausente)")
            + (d.ComDriver ? "" : " (sem driver)")));

    static string Descrever(ConferenciaDoPacote conferencia) => conferencia switch {
        ConferenciaDoPacote.Falta falta => "falta " + falta.Arquivo,
        ConferenciaDoPacote.Diferente diferente => diferente.Arquivo + " diferente (esperado "
            + diferente.Esperado + ", achado " + diferente.Achado + ")",
        _ => "ok"
    };
}
