using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NorsaRo.Desktop;

/// <summary>
/// Sobe a API e o Web publicados como processos-filhos, em portas livres de loopback, no
/// ambiente "Desktop" da edicao Local, e acompanha se continuam de pe.
/// </summary>
public sealed class HostSupervisor : IDisposable
{
    private readonly string _apiDir;
    private readonly string _webDir;
    private readonly List<Process> _processos = new();
    private volatile bool _parando;
    private readonly PosixSignalRegistration _sinal;

    public int ApiPort { get; } = PortaLivre();
    public int WebPort { get; } = PortaLivre();

    /// <summary>Token do boot que a API exige no header X-MZ-Local; o Web recebe o mesmo.</summary>
    public string LocalToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Nome do host ("API" ou "Web") que saiu depois de subir; null enquanto todos vivem.</summary>
    public string DeadHost { get; private set; }

    public HostSupervisor(string apiDir, string webDir)
    {
        _apiDir = apiDir;
        _webDir = webDir;
        // A casca encerrada por SIGTERM nao passa pelos finally de Main: os hosts caem junto.
        _sinal = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => Dispose());
    }

    public void StartAll()
    {
        var api = $"http://127.0.0.1:{ApiPort}";
        var web = $"http://127.0.0.1:{WebPort}";
        // Os mesmos ajustes para os dois: a API le token, portas e origens; o Web le o token
        // (LocalTokenHandler) e o endereco da API. MONEYGENIE_DATA_DIR, se houver, passa por heranca.
        var ajustes = new Dictionary<string, string>
        {
            ["ASPNETCORE_ENVIRONMENT"] = "Desktop",
            ["Edition"] = "Local",
            ["Desktop__LocalToken"] = LocalToken,
            ["Desktop__LocalPorts"] = ApiPort.ToString(),
            ["Desktop__WebOrigins"] = $"{web},http://localhost:{WebPort}",
            ["ApiSettings__BaseUrl"] = api,
        };
        Iniciar("API", _apiDir, "NorsaRo.API", api, ajustes);
        // O Web abre o perfil local na API ja no primeiro GET, e a pagina de aguarde navega assim
        // que o Web responde: ele sobe so depois que a API atende ("abrindo os seus dados…").
        _ = Task.Run(async () =>
        {
            using var http = Cliente();
            while (!_parando && DeadHost == null && !await Responde(http, $"{api}/api/Health"))
                await Task.Delay(250);
            if (!_parando && DeadHost == null) Iniciar("Web", _webDir, "NorsaRo.Web", web, ajustes);
        });
    }

    private void Iniciar(string nome, string pasta, string assembly, string url, Dictionary<string, string> ajustes)
    {
        var dll = Path.Combine(pasta ?? "", assembly + ".dll");
        var exe = Path.Combine(pasta ?? "", assembly + (OperatingSystem.IsWindows() ? ".exe" : ""));
        ProcessStartInfo psi;
        if (File.Exists(dll))
        {
            psi = new ProcessStartInfo(Dotnet());
            psi.ArgumentList.Add(dll);
        }
        else if (File.Exists(exe))
        {
            psi = new ProcessStartInfo(exe);
        }
        else
        {
            // Sem o host publicado a pagina de aguarde esgota o tempo e mostra o passo a passo.
            Console.WriteLine($"[HOST] {nome} nao encontrado em {pasta}");
            return;
        }

        // A pasta do host e a raiz do conteudo (wwwroot, reference.db).
        psi.WorkingDirectory = pasta;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        foreach (var (chave, valor) in ajustes) psi.Environment[chave] = valor;
        psi.Environment["ASPNETCORE_URLS"] = url;

        var processo = new Process { StartInfo = psi, EnableRaisingEvents = true };
        processo.Exited += (_, _) =>
        {
            if (_parando) return;
            Console.WriteLine($"[HOST] {nome} saiu com codigo {processo.ExitCode}");
            DeadHost ??= nome;
        };
        lock (_processos)
        {
            if (_parando) return;
            processo.Start();
            _processos.Add(processo);
        }
        Console.WriteLine($"[HOST] {nome} pid={processo.Id} em {url}");
    }

    /// <summary>
    /// Espera os dois hosts responderem HTTP (qualquer status conta) dentro do limite; false se o
    /// tempo passa ou um host cai.
    /// </summary>
    public async Task<bool> WaitReadyAsync(TimeSpan limite)
    {
        using var http = Cliente();
        var fim = DateTime.UtcNow + limite;
        bool apiOk = false, webOk = false;
        while (DateTime.UtcNow < fim && DeadHost == null)
        {
            apiOk = apiOk || await Responde(http, $"http://127.0.0.1:{ApiPort}/api/Health");
            webOk = webOk || await Responde(http, $"http://127.0.0.1:{WebPort}/favicon.ico");
            if (apiOk && webOk) return true;
            await Task.Delay(250);
        }
        return false;
    }

    private HttpClient Cliente()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        http.DefaultRequestHeaders.Add("X-MZ-Local", LocalToken);
        return http;
    }

    private static async Task<bool> Responde(HttpClient http, string url)
    {
        try
        {
            using var _ = await http.GetAsync(url);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // O dotnet que roda esta casca, quando ela mesma roda por "dotnet NorsaRo.Desktop.dll";
    // senao o do PATH.
    private static string Dotnet()
    {
        var atual = Environment.ProcessPath;
        return atual != null && Path.GetFileNameWithoutExtension(atual) == "dotnet" ? atual : "dotnet";
    }

    private static int PortaLivre()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return porta;
    }

    /// <summary>Derruba os hosts; pode ser chamado mais de uma vez.</summary>
    public void Dispose()
    {
        lock (_processos) _parando = true;
        foreach (var p in _processos)
        {
            try
            {
                if (!p.HasExited) p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch
            {
                // O processo ja pode ter saido entre a checagem e o Kill.
            }
        }
    }
}
