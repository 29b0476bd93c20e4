using Velopack;

/// <summary>Ponto de entrada do app desktop.</summary>
/// <remarks>
/// A janela, a ponte JS->.NET e os processos-filhos assumem FORA do gancho do Velopack. Sobe
/// a janela visivel logo no inicio, so com a pagina de aguarde. Em outra thread, quando os
/// hosts respondem, ligam-se o notificador, a barra nativa do macOS e a atualizacao.
/// </remarks>

class Program
{
    static Photino.NET.PhotinoWindow janela;
    static NorsaRo.Desktop.NativeNotifier notificador;
    static bool encerrando;
    static NorsaRo.Desktop.LicenseGate.Resultado licenca;
    static NorsaRo.Desktop.UpdateService atualizador;
    static NorsaRo.Desktop.HostSupervisor supervisor;
    static System.Diagnostics.Stopwatch relogio;
    static string raiz;
    static string apiDir;
    static string webDir;

    static int Main(string[] args)
    {
        // Runs first so that Velopack install, update and uninstall hooks can act and exit before
        // any window, JS bridge or child process is created.
        VelopackApp.Build().Run();

        raiz = AppContext.BaseDirectory;

        // WebView2: sem ele, avisa e pergunta; se o usuario nao seguir, sai com 3.
        if (!NorsaRo.Desktop.WebView2Check.Presente()
            && !NorsaRo.Desktop.WebView2Check.AvisarEPerguntar())
        {
            return 3;
        }

        apiDir = Path.Combine(raiz, "api");
        webDir = Path.Combine(raiz, "web");
        // Instalado: api e web ao lado do executavel. Em desenvolvimento os hosts ficam em
        // .desktop-dist/, quatro niveis acima.
        if (!Directory.Exists(apiDir))
        {
            // Four levels up from the build output, e.g. bin/Debug/net10.0/platform, reaches the
            // repository root that holds .desktop-dist.
            var raizDev = Path.GetFullPath(Path.Combine(raiz, "..", "..", "..", "..", ".desktop-dist"));
            if (Directory.Exists(raizDev))
            {
                apiDir = Path.Combine(raizDev, "api");
                webDir = Path.Combine(raizDev, "web");
            }
        }

        supervisor = new NorsaRo.Desktop.HostSupervisor(apiDir, webDir);

        try
        {
            janela = null;
            notificador = null;
            encerrando = false;

            var watchdog = new Thread(() =>
            {
                while (!encerrando)
                {
                    // A host that died after startup ends the whole app with exit code 1;
                    // encerrando is set first so this loop and the shutdown paths see the same
                    // state.
                    if (supervisor.DeadHost != null) { encerrando = true; supervisor.Dispose(); Environment.Exit(1); return; }
                    Thread.Sleep(500);
                }
            }) { IsBackground = true, Name = "mz-watchdog" };

            // Licenca vem ANTES de qualquer janela de trabalho ou host.
            licenca = NorsaRo.Desktop.LicenseGate.Avaliar(DataDir(), NorsaRo.Licensing.BuildStamp.Utc);
            atualizador = new NorsaRo.Desktop.UpdateService(
                DataDir(), licenca.UpdatesUntil, licenca.Major,
                NorsaRo.Licensing.DesktopLicenseKeys.PublicKey(DataDir()));

            if (!licenca.PodeRodar)
            {
                // Sem hosts nem notificador: so a janela de bloqueio.
                RodarSta(AbrirJanelaBloqueio);
                // Exit code 2 marks a licence block, apart from 3 for a missing WebView2 and 1 for
                // a dead host.
                return 2;
            }

            if (licenca.Verdict == NorsaRo.Licensing.LicenseVerdict.TrialActive)
                Console.WriteLine($"[LICENSE] trial ativo, {licenca.TrialDaysLeft} dia(s) restante(s)");

            try
            {
                // Tempo ate o host responder e ate a janela aparecer.
                relogio = System.Diagnostics.Stopwatch.StartNew();
                supervisor.StartAll();
                // The watchdog starts only after StartAll, so it never looks at hosts that have
                // not been launched yet.
                watchdog.Start();
                _ = Task.Run(async () =>
                {
                    // If the hosts are not ready within 60 seconds, the notifier, menu and updater
                    // are skipped; the splash page gets the same 60 seconds and shows the
                    // step-by-step help page.
                    var pronto = await supervisor.WaitReadyAsync(TimeSpan.FromSeconds(60));
                    Console.WriteLine($"[BOOT] hosts prontos={pronto} em {relogio.ElapsedMilliseconds} ms");
                    if (!pronto) return;
                    // Notificacoes nativas; se nao subirem, o app segue sem elas.
                    try
                    {
                        notificador = new NorsaRo.Desktop.NativeNotifier(
                            $"http://127.0.0.1:{supervisor.ApiPort}", supervisor.LocalToken, DataDir());
                        notificador.Start();
                    }
                    catch (Exception ex) { Console.WriteLine("[NOTIFY] nao subiu: " + ex.Message); }

                    // Barra nativa do macOS: o conteudo vem da API local por HTTP, com o
                    // token dos hosts. Windows/Linux nao chegam aqui.
                    if (OperatingSystem.IsMacOS())
                    {
                        try
                        {
                            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                            http.DefaultRequestHeaders.Add("X-MZ-Local", supervisor.LocalToken);
                            var json = await http.GetStringAsync(
                                $"http://127.0.0.1:{supervisor.ApiPort}/api/Desktop/menu");

                            // A janela nasce alguns ciclos depois do host; espera ate 10s.
                            for (var t = 0; t < 100 && janela == null; t++) await Task.Delay(100);
                            if (janela == null) { Console.WriteLine("[MENU] janela nao apareceu; barra nativa nao instalada"); return; }

                           // Menu installation and the window calls in its callbacks must run on
                           // the window thread, so they go through Invoke.
                           janela!.Invoke(() => NorsaRo.Desktop.MacMenu.Instalar(json,
                                "MoneyGenie",
                                (tipo, alvo) =>
                                {
                                    // "Casca" vira comando da janela; "Navegar" e "Script"
                                    // seguem para a pagina.
                                    switch (tipo)
                                    {
                                        // The menu reuses the page's own command set, so menu and
                                        // page both share the same zoom limits and toggles.
                                        case "Casca": AplicarComando(janela!, alvo); break;
                                        case "Navegar": janela!.SendWebMessage("mz-navegar:" + alvo); break;
                                        case "Script": janela!.SendWebMessage("mz-script:" + alvo); break;
                                    }
                                }));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[MENU] nao consegui montar a barra nativa: " + ex.Message);
                        }
                    }

                    // Com atualizacao ativa, a ponte publica o estado do atualizador para a
                    // API local e, depois do boot, procura a proxima versao.
                    if (atualizador.Ativo)
                    {
                        var ponte = new NorsaRo.Desktop.UpdateStateBridge(
                            $"http://127.0.0.1:{supervisor.ApiPort}", supervisor.LocalToken,
                            atualizador);
                        ponte.Start();

                        // Deixa o boot terminar de verdade antes de procurar.
                        await Task.Delay(TimeSpan.FromSeconds(5));
                        await atualizador.VerificarAsync(false);
                    }
                });

                // This blocks until the main window closes; the finally block below then stops the
                // notifier and the hosts.
                RodarSta(AbrirJanelaCasa);
                return 0;
            }
            finally
            {
                encerrando = true;
                notificador?.Dispose();
                supervisor.Dispose();
            }
        }
        finally
        {
            // Covers early exits, such as the licence block return, that skip the inner finally; a
            // second Dispose can happen when the inner block has already run.
            supervisor?.Dispose();
        }
    }

    // A janela roda numa thread STA dedicada no Windows, fora da ThreadPool, para que a
    // Photino abra mesmo com o pool ocupado.
    static void RodarSta(Action acao)
    {
        if (!OperatingSystem.IsWindows())
        {
            acao();
            return;
        }

        Exception falha = null;
        var thread = new Thread(() =>
        {
            try { acao(); }
            catch (Exception ex) { falha = ex; }
        })
        { IsBackground = false, Name = "mz-ui-sta" };
        // The apartment state has to be set before Start; once the thread is running it can no
        // longer be changed.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // An exception caught on the UI thread is raised again on the caller's thread, so Main
        // sees the failure instead of it being lost.
        if (falha != null) throw new InvalidOperationException("Falha na thread de UI.", falha);
    }

    /// <summary>
    /// Janela de bloqueio quando a licenca nao autoriza esta build: mostra a pagina do gate
    /// e so atende o pedido de instalar a ultima versao elegivel.
    /// </summary>
    static void AbrirJanelaBloqueio()
    {
        var bloqueio = new Photino.NET.PhotinoWindow(null)
            .SetTitle("MoneyGenie")
            .SetUseOsDefaultSize(false).SetSize(new System.Drawing.Size(760, 560))
            .SetUseOsDefaultLocation(false).Center()
            .SetContextMenuEnabled(false).SetDevToolsEnabled(false)
            .RegisterWebMessageReceivedHandler((remetente, mensagem) =>
            {
                if (mensagem != "atualizar-para-elegivel") return;
                // This is the only message the block window handles; the install runs off the UI
                // thread so the window stays responsive.
                _ = Task.Run(atualizador.InstalarUltimaElegivelAsync);
            }).LoadRawString(NorsaRo.Desktop.LicenseGate.PaginaDeBloqueio(licenca));

        var icone = CaminhoDoIcone(raiz);
        if (icone != null) bloqueio.SetIconFile(icone);
        bloqueio.WaitForClose();
    }

    static void AbrirJanelaCasa()
    {
        janela = new Photino.NET.PhotinoWindow(null)
            .SetTitle("MoneyGenie")
            // SetSize so vale com o tamanho padrao do SO desligado.
            .SetUseOsDefaultSize(false).SetSize(new System.Drawing.Size(1440, 900))
            .SetUseOsDefaultLocation(false).Center()
            .SetResizable(true).SetMaximized(true)
            // Sem menu de contexto nem DevTools na janela do cliente.
            .SetContextMenuEnabled(false).SetDevToolsEnabled(false)
            .RegisterWebMessageReceivedHandler((remetente, mensagem) =>
            {
                var origem = (Photino.NET.PhotinoWindow)remetente;

                // Progresso da pagina de aguarde: so vai para o log.
                if (mensagem?.StartsWith("splash:") == true)
                { Console.WriteLine("[SPLASH] " + mensagem.Substring(7)); return; }

                // Comandos de casca (zoom, tela cheia, sair) vindos da pagina.
                if (AplicarComando(origem, mensagem)) return;

                // Atualizacao: verificar, baixar, consentir, recusar, nao avisar mais e aplicar.
                if (mensagem == "atualizar-verificar") { _ = Task.Run(() => atualizador.VerificarAsync(true)); return; }
                if (mensagem == "atualizar-baixar") { _ = Task.Run(atualizador.BaixarAsync); return; }
                // After consent the check runs again without prompting, so an update found earlier
                // can move forward.
                if (mensagem == "atualizar-consentir") { atualizador.Consentir(true); _ = Task.Run(() => atualizador.VerificarAsync(false)); return; }
                if (mensagem == "atualizar-recusar") { atualizador.Consentir(false); return; }
                if (mensagem == "atualizar-nao-avisar") { atualizador.NaoAvisarMais(); return; }
                if (mensagem == "atualizar-aplicar") { AplicarAtualizacao(); return; }
            });

        var icone = CaminhoDoIcone(raiz);
        if (icone != null) janela.SetIconFile(icone);
        janela.LoadRawString(NorsaRo.Desktop.SplashPage.Html(
            supervisor.ApiPort, supervisor.WebPort, 60, PaginaPassoAPasso(apiDir, webDir)));
        Console.WriteLine($"[BOOT] janela visivel em {relogio.ElapsedMilliseconds} ms");
        janela.WaitForClose();
    }

    /// <summary>
    /// Com a atualizacao pronta, derruba notificador e hosts, da um respiro para os
    /// processos soltarem os arquivos e entrega ao Velopack aplicar e reiniciar.
    /// </summary>
    static void AplicarAtualizacao()
    {
        // This does nothing until a download has finished, so a repeated or early message causes
        // no harm.
        if (!atualizador.Pronto) return;
        encerrando = true;
        notificador?.Dispose();
        supervisor.Dispose();
        // The hosts need time to release their files before Velopack replaces them; without this
        // pause the update can fail on files that are still locked.
        Thread.Sleep(1500);
        atualizador.AplicarEReiniciar();
    }

    // Retorna true se o comando foi consumido (e portanto o chamador pula o resto da
    // despachada).
    static bool AplicarComando(Photino.NET.PhotinoWindow janela, string comando)
    {
        switch (comando)
        {
            // Zoom moves in steps of 10 and stays within 50 to 300; for example, at 295
            // "zoom-mais" gives 300, not 305.
            case "zoom-mais": janela.SetZoom(Math.Min(300, janela.Zoom + 10)); return true;
            case "zoom-menos": janela.SetZoom(Math.Max(50, janela.Zoom - 10)); return true;
            case "zoom-reset": janela.SetZoom(100); return true;
            case "tela-cheia": janela.SetFullScreen(!janela.FullScreen); return true;
            case "sair": janela.Close(); return true;
            default: return false;
        }

    }

    /// <summary>
    /// Icone na raiz do app (app.icns no Mac, app.ico nos demais); sem ele a janela abre
    /// com o icone padrao.
    /// </summary>
    static string CaminhoDoIcone(string raizDoApp)
    {
        var nome = OperatingSystem.IsMacOS() ? "app.icns" : "app.ico";
        var dentro = Path.Combine(raizDoApp, nome);
        return File.Exists(dentro) ? dentro : null;
    }

    /// <summary>
    /// Pasta de dados do app: MONEYGENIE_DATA_DIR quando definida; senao a pasta do sistema
    /// (Application Support no mac, LocalApplicationData nos demais). Sempre criada.
    /// </summary>
    static string DataDir()
    {
        var env = Environment.GetEnvironmentVariable("MONEYGENIE_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // Whitespace-only values are ignored, and the folder is created on every call because
            // it is not cached.
            Directory.CreateDirectory(env);
            return env;
        }

        // macOS: o app bundle nao e lugar de gravar; tudo o que o Desktop grava vive aqui.
        // No Windows/Linux o caminho nao muda.
        var baseDir = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(baseDir, "MoneyGenie");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Resto da página do "Carregando" quando a máquina não sobe os hosts locais.</summary>
    static string PaginaPassoAPasso(string apiDir, string webDir) => $"""
  <h1>O MoneyGenie nao conseguiu iniciar</h1>
  <p>Os componentes internos do aplicativo nao responderam. Isso costuma ser antivirus
     bloqueando o processo, ou uma instalacao incompleta.</p>
  <p>Feche e abra o aplicativo novamente. Se continuar, gere o pacote de diagnostico e
     mande para o suporte.</p>
  <p>Pastas esperadas:<br><code>{apiDir}</code><br><code>{webDir}</code></p>
""";
}
