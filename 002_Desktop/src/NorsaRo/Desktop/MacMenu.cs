using System.Runtime.InteropServices;
using System.Text.Json;

namespace NorsaRo.Desktop;

/// <summary>
/// Barra de menus nativa do macOS, montada a partir do JSON de <c>/api/Desktop/menu</c>
/// (<c>{ menus: [ { rotulo, itens: [ { id, rotulo, tipo, alvo, atalho, separador } ] } ] }</c>).
/// Cada item chama o callback com (tipo, alvo). Roda na thread da janela.
/// </summary>
internal static unsafe class MacMenu
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)] private static extern nint objc_getClass(string nome);
    [DllImport(ObjC)] private static extern nint sel_registerName(string nome);
    [DllImport(ObjC)] private static extern nint objc_allocateClassPair(nint superClasse, string nome, nint extra);
    [DllImport(ObjC)] private static extern void objc_registerClassPair(nint classe);
    [DllImport(ObjC)] private static extern bool class_addMethod(nint classe, nint sel, nint imp, string tipos);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint alvo, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint alvo, nint sel, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint alvo, nint sel, nint a, nint b, nint c);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint MsgTexto(nint alvo, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string s);

    // Itens acionaveis, indexados pela tag do NSMenuItem.
    private static readonly List<(string Tipo, string Alvo)> _itens = new();
    private static Action<string, string> _callback;
    private static nint _alvo;

    public static void Instalar(string json, string appName, Action<string, string> callback)
    {
        _callback = callback;
        _alvo = Alvo();

        var app = Msg(objc_getClass("NSApplication"), Sel("sharedApplication"));
        var barra = Msg(app, Sel("mainMenu"));
        if (barra == 0)
        {
            // Sem barra ainda: a primeira entrada e sempre o menu do aplicativo.
            barra = NovoMenu(appName);
            var menuApp = NovoMenu(appName);
            Msg(menuApp, Sel("addItem:"), NovoItem($"Sair do {appName}", "Casca", "sair", null));
            Submenu(barra, appName, menuApp);
            Msg(app, Sel("setMainMenu:"), barra);
        }

        using var doc = JsonDocument.Parse(json);
        foreach (var m in doc.RootElement.GetProperty("menus").EnumerateArray())
        {
            var rotulo = m.GetProperty("rotulo").GetString() ?? "";
            var menu = NovoMenu(rotulo);
            foreach (var i in m.GetProperty("itens").EnumerateArray())
            {
                // O separador vem antes do item que o marca (ex.: "Sair", "Sobre").
                if (i.TryGetProperty("separador", out var sep) && sep.ValueKind == JsonValueKind.True)
                    Msg(menu, Sel("addItem:"), Msg(objc_getClass("NSMenuItem"), Sel("separatorItem")));
                Msg(menu, Sel("addItem:"), NovoItem(
                    i.GetProperty("rotulo").GetString() ?? "",
                    i.GetProperty("tipo").GetString() ?? "",
                    i.GetProperty("alvo").GetString() ?? "",
                    i.TryGetProperty("atalho", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null));
            }
            Submenu(barra, rotulo, menu);
        }
    }

    private static nint Sel(string nome) => sel_registerName(nome);

    private static nint Texto(string s) => MsgTexto(objc_getClass("NSString"), Sel("stringWithUTF8String:"), s);

    private static nint NovoMenu(string titulo) =>
        Msg(Msg(objc_getClass("NSMenu"), Sel("alloc")), Sel("initWithTitle:"), Texto(titulo));

    private static void Submenu(nint barra, string titulo, nint menu)
    {
        var item = Msg(Msg(objc_getClass("NSMenuItem"), Sel("alloc")), Sel("initWithTitle:action:keyEquivalent:"),
            Texto(titulo), 0, Texto(""));
        Msg(item, Sel("setSubmenu:"), menu);
        Msg(barra, Sel("addItem:"), item);
    }

    private static nint NovoItem(string titulo, string tipo, string alvo, string atalho)
    {
        var (tecla, mascara) = Atalho(atalho);
        var item = Msg(Msg(objc_getClass("NSMenuItem"), Sel("alloc")), Sel("initWithTitle:action:keyEquivalent:"),
            Texto(titulo), Sel("acionar:"), Texto(tecla));
        Msg(item, Sel("setKeyEquivalentModifierMask:"), (nint)mascara);
        Msg(item, Sel("setTarget:"), _alvo);
        Msg(item, Sel("setTag:"), _itens.Count);
        _itens.Add((tipo, alvo));
        return item;
    }

    // "Ctrl+Shift+P" -> ("p", Command|Shift); "F11" -> tecla de funcao. Ctrl vira Command no Mac.
    private static (string Tecla, ulong Mascara) Atalho(string atalho)
    {
        if (string.IsNullOrWhiteSpace(atalho)) return ("", 0);
        var partes = atalho.Split('+');
        // "Ctrl+=" parte em ["Ctrl", "="]; "Ctrl+-" idem; a tecla e sempre a ultima parte.
        var tecla = partes[^1];
        ulong mascara = 0;
        foreach (var p in partes[..^1])
        {
            if (p == "Ctrl") mascara |= 1UL << 20;       // NSEventModifierFlagCommand
            else if (p == "Shift") mascara |= 1UL << 17; // NSEventModifierFlagShift
            else if (p == "Alt") mascara |= 1UL << 19;   // NSEventModifierFlagOption
        }
        if (tecla.Length > 1 && tecla[0] == 'F' && int.TryParse(tecla[1..], out var n))
            return (((char)(0xF704 + n - 1)).ToString(), mascara); // NSF1FunctionKey + n-1
        return (tecla.ToLowerInvariant(), mascara);
    }

    // Classe Objective-C com o metodo acionar:, alvo de todos os itens.
    private static nint Alvo()
    {
        if (_alvo != 0) return _alvo;
        var classe = objc_allocateClassPair(objc_getClass("NSObject"), "MZMenuAlvo", 0);
        delegate* unmanaged<nint, nint, nint, void> imp = &Acionar;
        class_addMethod(classe, Sel("acionar:"), (nint)imp, "v@:@");
        objc_registerClassPair(classe);
        return Msg(Msg(classe, Sel("alloc")), Sel("init"));
    }

    [UnmanagedCallersOnly]
    private static void Acionar(nint self, nint cmd, nint remetente)
    {
        try
        {
            var tag = (int)Msg(remetente, Sel("tag"));
            if (tag >= 0 && tag < _itens.Count) _callback?.Invoke(_itens[tag].Tipo, _itens[tag].Alvo);
        }
        catch (Exception ex)
        {
            // Excecao nao pode atravessar para o codigo nativo.
            Console.WriteLine("[MENU] " + ex.Message);
        }
    }
}
