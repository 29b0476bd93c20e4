using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NorsaRo.Desktop;

// Sem o WebView2 Runtime as janelas do aplicativo ficam BRANCAS. Agora o motivo
// fica dito e o usuário decide.
internal static partial class WebView2Check
{
    // GUID do runtime WebView2.
    private const string Cliente =
        @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    [LibraryImport("user32.dll", EntryPoint = "MessageBoxW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MessageBoxW(
        nint hWnd,
        string text,
        string caption,
        uint type);

    public static bool Presente()
    {
        // Off Windows there is no WebView2 to look for, so the check reports present and startup
        // never stops here.
        if (!OperatingSystem.IsWindows()) return true;

        // As três cobrem os dois sentidos: instalado para a máquina, ou para uma conta só.
        return Ler(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + Cliente)
            || Ler(Registry.LocalMachine, @"SOFTWARE\" + Cliente)
            || Ler(Registry.CurrentUser, @"SOFTWARE\" + Cliente);
    }

    [SupportedOSPlatform("windows")]
    private static bool Ler(RegistryKey raiz, string caminho)
    {
        try
        {
            using var chave = raiz.OpenSubKey(caminho);
            // The runtime counts as installed only when the key exists and its "pv" value is a
            // non-blank string; a missing key or any other value type reads as absent.
            return !string.IsNullOrWhiteSpace(chave?.GetValue("pv") as string);
        }
        catch
        {
            // Registro sem acesso não é motivo pra abortar a abertura do app.
            return false;
        }
    }

    // Pergunta Sim/Não; true = seguir abrindo.
    public static bool AvisarEPerguntar()
    {
        // Any failure of the native dialog falls through to true, so a broken prompt never blocks
        // startup.
        try
        {
            // Only Yes returns true; No or closing the box makes the caller stop opening the
            // window.
            return MessageBoxNativa(
                "O MoneyGenie precisa do WebView2 Runtime da Microsoft, que não " +
                "foi encontrado neste computador.\n\n" +
                "Ele é gratuito e a maioria das versões do Windows já tem. Sem ele " +
                "a janela do aplicativo abre em branco.\n\n" +
                "Quer tentar abrir mesmo assim?",
                "MoneyGenie");
        }
        catch
        {
            // Se a caixa de mensagem falhar (ambiente estranho), segue abrindo: o
            // aviso era a parte supérflua, não a abertura em si.
            return true;
        }
    }

    private static bool MessageBoxNativa(string texto, string titulo)
    {
        // Off Windows the warning goes to the console on one line and opening continues.
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine($"[WEBVIEW2] {texto.Replace('\n', ' ')}");
            return true;
        }

        // MB_ICONWARNING (0x30) | MB_YESNO (0x4) = 0x34. IDYES = 6.
        return MessageBoxW(0, texto, titulo, 0x34) == 6;
    }
}
