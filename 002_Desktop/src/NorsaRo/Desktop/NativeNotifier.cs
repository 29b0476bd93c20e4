using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace NorsaRo.Desktop;

/// <summary>
/// Mostra as notificações de desktop NO SISTEMA OPERACIONAL, enquanto o processo da casca existir.
/// <para>
/// Uma thread dentro da própria casca consulta o <c>/api/Desktop/notifications</c> e lança um
/// BALÃO do sistema (<c>Shell_NotifyIcon</c> com <c>NIF_INFO</c>).
/// </para>
/// </summary>
public sealed class NativeNotifier : IDisposable
{
    /// <summary>
    /// API LOCAL do desktop, com o bearer.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Text file holding only the highest notification id already shown, so a restart does not show
    /// the same balloons again.
    /// </summary>
    private readonly string _watermarkPath;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Kept as a field because the same struct, with the same uID and hWnd, must be passed to
    /// NIM_MODIFY and NIM_DELETE later.
    /// </summary>
    private NotifyIconData _icon;
    private bool _iconAdicionado;
    /// <summary>
    /// Sent as sinceId on every poll; it only grows, since a smaller id never replaces it.
    /// </summary>
    private int _ultimoId;
    /// <summary>
    /// Null until sign-in succeeds, and reset to null on a 401 so the next pass signs in again.
    /// </summary>
    private string _bearer;

    // Shell_NotifyIconW está na shell32, que é PARTE DO WINDOWS — não pode faltar.
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int dwMessage, ref NotifyIconData lpData);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint LoadIconW(nint hInstance, nint lpIconName);

    /// <summary>
    /// Field order and the ByValTStr sizes (128, 256, 64 chars) must match the native layout,
    /// because cbSize is taken from this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;

        public int dwState;
        public int dwStateMask;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;

        /// <summary>
        /// A single field, because the native struct overlays the balloon timeout and the version
        /// on the same slot.
        /// </summary>
        public int uTimeoutOrVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;

        public int dwInfoFlags;
    }

    private const int NIM_ADD = 0x00000000;
    private const int NIM_MODIFY = 0x00000001;
    private const int NIM_DELETE = 0x00000002;

    private const int NIF_ICON = 0x00000002;
    private const int NIF_TIP = 0x00000004;
    private const int NIF_INFO = 0x00000010;
    private const int NIIF_INFO = 0x00000001;

    public NativeNotifier(string apiUrl, string localToken, string dataDir)
    {
        // The 10 s timeout keeps a hung local API from stalling the notifier thread longer than
        // that on each call.
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiUrl),
            Timeout = TimeSpan.FromSeconds(10),
        };
        _http.DefaultRequestHeaders.Add("X-MZ-Local", localToken);

        _watermarkPath = Path.Combine(dataDir, "notify-watermark");

        // Se já mostrou antes, NÃO reenvia: a marca do último id vive em disco.
        if (File.Exists(_watermarkPath) && int.TryParse(File.ReadAllText(_watermarkPath), out int salvo))
        {
            _ultimoId = salvo;
        }
    }

    public void Start()
    {
        // O balão do sistema só existe no Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Registrar o ícone aqui, e NÃO no laço de fundo: uma falha encerra o Start.
        try
        {
            RegistrarIcone();
        }
        catch
        {
            // Não há balão para mostrar uma falha — nada mais a fazer.
            return;
        }

        // A background thread does not keep the process alive, so closing the shell ends it even
        // without Dispose.
        var thread = new Thread(Laco) { IsBackground = true, Name = "mz-notifier" };
        thread.Start();
    }

    private void RegistrarIcone()
    {
        _icon = new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = IntPtr.Zero,
            uID = 1,
            uFlags = NIF_ICON | NIF_TIP,

            // IDI_APPLICATION: ícone padrão do sistema, que existe em qualquer Windows.
            hIcon = LoadIconW(IntPtr.Zero, new IntPtr(32512)),
            szTip = "MoneyGenie",
            szInfo = "",
            szInfoTitle = "",
        };

        // A failed NIM_ADD is not thrown. It only leaves _iconAdicionado false, and Mostrar then
        // shows nothing.
        _iconAdicionado = Shell_NotifyIconW(NIM_ADD, ref _icon);
    }

    /// <summary>
    /// Login na API local — `POST api/Desktop/profile/signin` devolve o bearer.
    /// </summary>
    private bool Autenticar()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/Desktop/profile/signin");
            // Synchronous Send, because this runs on the dedicated notifier thread, never on the
            // UI.
            using var resp = _http.Send(req, _cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            string json = resp.Content.ReadAsStringAsync(_cts.Token).GetAwaiter().GetResult();
            using JsonDocument doc = JsonDocument.Parse(json);

            // A missing or null "token" counts as a failed sign-in, the same as a non-success
            // status.
            _bearer = doc.RootElement.TryGetProperty("token", out JsonElement t) ? t.GetString() : null;
            return !string.IsNullOrEmpty(_bearer);
        }
        catch
        {
            // Falha de rede NÃO é fatal — tenta de novo no próximo pulso.
            return false;
        }
    }

    private void Laco()
    {
        // 20 s na primeira volta, 60 depois.
        bool primeira = true;

        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // The sleep comes before the first request, so nothing is polled during the first
                // 20 s while the local servers start. Cancellation does not interrupt it, so a
                // stopping loop can wait up to 60 s before it sees the token.
                Thread.Sleep(primeira ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(60));
                primeira = false;

                if (string.IsNullOrEmpty(_bearer) && !Autenticar())
                {
                    continue;
                }

                using var req = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"/api/Desktop/notifications?sinceId={_ultimoId}");
                // The bearer goes in Authorization, and X-MZ-Local is still sent from the default
                // headers.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearer);

                using var resp = _http.Send(req, _cts.Token);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Clearing the bearer makes the next pass call Autenticar before polling
                    // again.
                    _bearer = null;
                    continue;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    continue;
                }

                string json = resp.Content.ReadAsStringAsync(_cts.Token).GetAwaiter().GetResult();
                List<Notificacao> itens = JsonSerializer.Deserialize<List<Notificacao>>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // An empty list leaves the watermark file untouched.
                if (itens == null || itens.Count == 0)
                {
                    continue;
                }

                // Da mais antiga para a mais nova.
                foreach (Notificacao item in itens.OrderBy(i => i.Id))
                {
                    Mostrar(item.Titulo, item.Mensagem);

                    // The id is only raised, so an out-of-order or stale item can never move the
                    // mark backwards.
                    if (item.Id > _ultimoId)
                    {
                        _ultimoId = item.Id;
                    }

                    // Balões seguidos SOB O MESMO ÍCONE: o segundo sobrescreve o primeiro antes
                    // de alguém ler. Espaçar evita isso.
                    Thread.Sleep(1500);
                }

                // Written once per batch, after every item was shown. A crash mid-batch repeats
                // that batch on the next start.
                SalvarWatermark();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Balão é acessório: jamais pode derrubar a casca.
            }
        }
    }

    private void Mostrar(string titulo, string mensagem)
    {
        if (!_iconAdicionado)
        {
            return;
        }

        // Only NIF_INFO is set, so this modify changes the balloon and leaves the icon and tip as
        // they were.
        _icon.uFlags = NIF_INFO;
        // 60 and 250 stay under the 64 and 256 char buffers, leaving room for the terminator.
        _icon.szInfoTitle = Truncar(string.IsNullOrWhiteSpace(titulo) ? "MoneyGenie" : titulo, 60);
        _icon.szInfo = Truncar(mensagem, 250);
        _icon.dwInfoFlags = NIIF_INFO;

        // Pede 10 s; desde o Vista o sistema decide a duração.
        _icon.uTimeoutOrVersion = 10000;

        Shell_NotifyIconW(NIM_MODIFY, ref _icon);
    }

    private static string Truncar(string s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        // Keeps max-1 chars plus the ellipsis, so the result is exactly max. Example: a 300-char
        // message becomes 249 chars + "…" = 250.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    private void SalvarWatermark()
    {
        try
        {
            File.WriteAllText(_watermarkPath, _ultimoId.ToString());
        }
        catch
        {
            // A marca d'água é otimização, não correção — no pior caso reenvia.
        }
    }

    public void Dispose()
    {
        // Cancel comes first so the loop stops making calls, then the final watermark is written.
        _cts.Cancel();
        SalvarWatermark();

        if (_iconAdicionado && OperatingSystem.IsWindows())
        {
            try
            {
                Shell_NotifyIconW(NIM_DELETE, ref _icon);
            }
            catch
            {
                // Sumir com o ícone do tray no fechamento é cosmético.
            }
        }

        // Disposed after cancelling, so a request still in flight ends as a cancel, not as a
        // use-after-dispose.
        _http.Dispose();
        _cts.Dispose();
    }

    // Só o contrato que esta casca lê da API local: `[{ "id": .., "titulo": .., "mensagem": ..}]`.
    private sealed class Notificacao
    {
        /// <summary>
        /// Ordering and sinceId rely on Id increasing with newer notifications.
        /// </summary>
        public int Id { get; set; }
        public string Titulo { get; set; } = "";
        public string Mensagem { get; set; } = "";
    }
}
