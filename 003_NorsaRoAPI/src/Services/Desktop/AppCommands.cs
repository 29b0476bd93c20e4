namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Catálogo de comandos do app Local — fonte para o menu nativo e seus atalhos de teclado.
///
/// <para>Só a edição Local usa isto.</para>
/// </summary>
public static class AppCommands
{
    public enum TipoAcao
    {
        /// <summary>Navega na webview para uma rota interna.</summary>
        Navegar,

        /// <summary>Move focus/abre um campo ou executa uma rotina JS na página.</summary>
        Script,

        /// <summary>Ação na casca nativa (zoom, tela cheia, sair…).</summary>
        Casca
    }

    /// <param name="Id">Identificador estável do comando.</param>
    /// <param name="Alvo">Rota (Navegar) ou id da rotina JS / ação de casca (Script/Casca).</param>
    /// <param name="Atalho">Tecla de atalho anunciada no menu (ex.: "Ctrl+N").</param>
    public sealed record Comando(
        string Id,
        string Rotulo,
        TipoAcao Tipo,
        string Alvo,
        string? Atalho = null,
        string? Icone = null,
        bool Separador = false);

    public sealed record Menu(string Rotulo, IReadOnlyList<Comando> Itens);

    public static IReadOnlyList<Menu> Menus(IEditionService edition)
    {
        // Positional arguments follow the record order: Atalho, then Icone; items skipping the
        // shortcut must name Icone.
        var arquivo = new List<Comando>
        {
            new("novo-lancamento", "Novo lançamento", TipoAcao.Navegar, "/Movimentacoes/Create", "Ctrl+N", "bi-plus-lg"),
            new("importar-extrato", "Importar extrato…", TipoAcao.Navegar, "/Reconciliation", Icone: "bi-file-earmark-arrow-up"),
            new("sair", "Sair", TipoAcao.Casca, "sair", "Ctrl+Q", "bi-box-arrow-right", Separador: true)
        };

        var perfil = new List<Comando>();
        // Profile switching exists only in the Local edition; the empty menu is dropped below.
        if (edition.IsLocal)
        {
            perfil.Add(new("perfis", "Trocar de perfil…", TipoAcao.Navegar, "/Perfis", "Ctrl+Shift+P", "bi-people"));
        }

        var exibir = new List<Comando>
        {
            new("zoom-mais", "Aumentar zoom", TipoAcao.Casca, "zoom-mais", "Ctrl+=", "bi-zoom-in"),
            new("zoom-menos", "Diminuir zoom", TipoAcao.Casca, "zoom-menos", "Ctrl+-", "bi-zoom-out"),
            new("zoom-reset", "Restaurar zoom", TipoAcao.Casca, "zoom-reset", "Ctrl+0", "bi-aspect-ratio"),
            new("tela-cheia", "Tela cheia", TipoAcao.Casca, "tela-cheia", "F11", "bi-arrows-fullscreen", Separador: true),
            new("recarregar", "Recarregar", TipoAcao.Casca, "recarregar", "Ctrl+R", "bi-arrow-clockwise")
        };

        var ajuda = new List<Comando>
        {
            new("manual", "Manual", TipoAcao.Navegar, "/Settings/Help", "F1", "bi-book")
        };
        if (edition.IsLocal)
        {
            // The update item appears only when the build carries a feed URL.
            if (!string.IsNullOrWhiteSpace(Licensing.BuildStamp.FeedUrl))
                ajuda.Add(new("atualizacoes", "Verificar atualizações…", TipoAcao.Navegar, "/Atualizacoes", Icone: "bi-arrow-down-circle"));
            ajuda.Add(new("licenca", "Licença e assinatura…", TipoAcao.Navegar, "/Licenca", Icone: "bi-patch-check"));
            ajuda.Add(new("diagnostico", "Pacote de diagnóstico…", TipoAcao.Navegar, "/Settings/Diagnostico", Icone: "bi-life-preserver"));
            ajuda.Add(new("sobre", "Sobre o MoneyGenie", TipoAcao.Script, "mzAbrirSobre", Icone: "bi-info-circle", Separador: true));
        }

        var menus = new List<Menu> { new("Arquivo", arquivo) };
        // An empty Perfil list would render an empty menu, so it is added only when it has items.
        if (perfil.Count > 0) menus.Add(new("Perfil", perfil));
        menus.Add(new("Exibir", exibir));
        menus.Add(new("Ajuda", ajuda));
        return menus;
    }

    /// <summary>
    /// Um item só aparece quando o recurso dele existe na edição: nada de abrir um diálogo
    /// de arquivo para cair em 404.
    /// </summary>
    public static bool Disponivel(Comando c, IEditionService edition)
    {
        // Script and Casca commands are not routed through controllers and are always shown.
        if (c.Tipo != TipoAcao.Navegar) return true;

        // Primeiro segmento da rota, para checar se o controller existe.
        var segmentos = c.Alvo.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A route with no segment, such as "/", is always treated as available.
        return segmentos.Length == 0 || edition.HasController(segmentos[0]);
    }
}
