using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using NorsaRo.API.Helpers;
namespace NorsaRo.API.Services;

/// <summary>
/// Serviço para comunicação com Firebase Cloud Messaging (FCM)
/// </summary>
public class FirebaseService : IFirebaseService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<FirebaseService> _logger;

    /// <summary>
    /// The constructor runs initialization, so every instance tries it. The DefaultInstance check
    /// makes later instances return early instead of calling FirebaseApp.Create again, which throws
    /// once a default app exists.
    /// </summary>
    public FirebaseService(IConfiguration configuration, ILogger<FirebaseService> logger)
    {
        _configuration = configuration;
        _logger = logger;
        InicializarFirebase();
    }

    /// <summary>
    /// Inicializa o Firebase Admin SDK
    /// </summary>
    public void InicializarFirebase()
    {
        // Credential sources are tried in a fixed order: the Base64 env var, the Docker secret
        // file, the raw JSON env var, then the configured file path. The first source present
        // wins, and later sources are never read.
        Console.WriteLine("[FIREBASE] Step 0: Checking if already initialized...");
        if (FirebaseApp.DefaultInstance != null)
        {
            _logger.LogInformation("ℹ️ Firebase já está inicializado");
            return;
        }

        // Any failure, such as bad Base64, malformed JSON or an unreadable file, is logged and
        // swallowed so construction still succeeds. DefaultInstance then stays null, and every
        // send returns false.
        try
        {
            Console.WriteLine("[FIREBASE] Step 1: Checking FIREBASE_CREDENTIALS_BASE64...");
            var base64 = Environment.GetEnvironmentVariable("FIREBASE_CREDENTIALS_BASE64");

            // An empty variable counts as absent and falls through to the next source.
            if (!string.IsNullOrEmpty(base64))
            {
                _logger.LogInformation("🔐 Inicializando Firebase via variável de ambiente Base64 ({Length} chars)...", base64.Length);
                // A malformed value throws FormatException here. That ends the whole chain, so the
                // secret file, JSON env var and file path are not tried.
                var jsonBytes = Convert.FromBase64String(base64);
                var json = System.Text.Encoding.UTF8.GetString(jsonBytes);
                FirebaseApp.Create(new AppOptions { Credential = GoogleCredential.FromJson(json) });
                _logger.LogInformation("✅ Firebase inicializado com sucesso (Base64 env var)");
                return;
            }

            _logger.LogWarning("⚠️ FIREBASE_CREDENTIALS_BASE64 env var não encontrada ou vazia");
            Console.WriteLine("[FIREBASE] Step 2: Checking Docker Secret...");
            var secretPath = "/run/secrets/firebase_credentials_base64";

            if (System.IO.File.Exists(secretPath))
            {
                _logger.LogInformation("🔐 Inicializando Firebase via Docker Secret file...");
                var base64Content = System.IO.File.ReadAllText(secretPath).Trim();
                var jsonBytes = Convert.FromBase64String(base64Content);
                var json = System.Text.Encoding.UTF8.GetString(jsonBytes);
                FirebaseApp.Create(new AppOptions { Credential = GoogleCredential.FromJson(json) });
                _logger.LogInformation("✅ Firebase inicializado com sucesso (Docker Secret)");
                return;
            }

            Console.WriteLine("[FIREBASE] Step 3: Checking FIREBASE_CREDENTIALS_JSON env...");
            var jsonEnv = Environment.GetEnvironmentVariable("FIREBASE_CREDENTIALS_JSON");

            if (!string.IsNullOrEmpty(jsonEnv))
            {
                _logger.LogInformation("🔐 Inicializando Firebase via variável de ambiente JSON...");
                FirebaseApp.Create(new AppOptions { Credential = GoogleCredential.FromJson(jsonEnv) });
                _logger.LogInformation("✅ Firebase inicializado com sucesso (JSON env var)");
                return;
            }

            Console.WriteLine("[FIREBASE] Step 4: Checking local file...");
            var credentialPath = _configuration["Firebase:CredentialPath"];
            Console.WriteLine($"[FIREBASE] Step 4: Path = {credentialPath}");

            // A missing credential is not an exception. It only logs and leaves Firebase
            // uninitialized.
            if (string.IsNullOrEmpty(credentialPath))
            {
                _logger.LogError("❌ Firebase: Nenhuma credencial encontrada. Verificou: ENV(FIREBASE_CREDENTIALS_BASE64), Secret(/run/secrets/), ENV(FIREBASE_CREDENTIALS_JSON), Config(Firebase:CredentialPath=null)");
                return;
            }

            if (!System.IO.File.Exists(credentialPath))
            {
                _logger.LogError("❌ Firebase: Nenhuma credencial encontrada. Verificou: ENV(FIREBASE_CREDENTIALS_BASE64=vazio), Secret(/run/secrets/=não existe), ENV(FIREBASE_CREDENTIALS_JSON=vazio), Arquivo({Path}=não existe)", credentialPath);
                return;
            }

            Console.WriteLine($"[FIREBASE] Step 5: Loading from file {credentialPath}...");
            _logger.LogInformation(
                "📁 Inicializando Firebase via arquivo: {Path}", credentialPath);
            FirebaseApp.Create(new AppOptions
            {
                Credential = GoogleCredential.FromFile(credentialPath)
            });
            Console.WriteLine("[FIREBASE] Step 6: Firebase initialized OK from file");

            _logger.LogInformation("✅ Firebase inicializado com sucesso (arquivo local)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FIREBASE] ERROR: {ex.Message}");
            _logger.LogError(ex, "❌ Erro ao inicializar Firebase");
        }
    }

    /// <summary>
    /// Envia notificação push via Firebase Cloud Messaging
    /// </summary>
    /// <param name="fcmToken">Token FCM do dispositivo</param>
    /// <param name="titulo">Título da notificação</param>
    /// <param name="mensagem">Mensagem da notificação</param>
    /// <param name="dados">Dados adicionais para enviar junto</param>
    public async Task<bool> EnviarNotificacaoAsync(
        string fcmToken, 
        string titulo, 
        string mensagem, 
        Dictionary<string, string>? dados = null)
    {
        // Construction may have left Firebase unset, so each send checks first and returns false
        // rather than throwing.
        if (FirebaseApp.DefaultInstance == null)
        {
            _logger.LogWarning("⚠️ Firebase não inicializado. Pulando envio de notificação.");
            return false;
        }

        if (string.IsNullOrEmpty(fcmToken))
        {
            _logger.LogWarning("⚠️ Token FCM vazio. Não é possível enviar notificação.");
            return false;
        }

        try
        {
            // Title and body go both in the generic Notification and in Webpush. The Webpush block
            // adds the icon, badge and click link that browsers use, and RequireInteraction keeps
            // the browser notification on screen until the user acts on it.
            var message = new Message
            {
                Token = fcmToken,
                Notification = new Notification
                {
                    Title = titulo,
                    Body = mensagem
                },
                Data = dados ?? new Dictionary<string, string>(),
                Webpush = new WebpushConfig
                {
                    Notification = new WebpushNotification
                    {
                        Title = titulo,
                        Body = mensagem,
                        Icon = "/images/logo-192.png",
                        Badge = "/images/badge-72.png",
                        RequireInteraction = true
                    },
                    FcmOptions = new WebpushFcmOptions
                    {
                        Link = _configuration["App:BaseUrl"] ?? "https://finance-app.example"
                    }
                }
            };

            // SendAsync returns the message ID string that FCM assigns, which is what gets logged.
            var response = await FirebaseMessaging.DefaultInstance.SendAsync(message);

            _logger.LogInformation("✅ Notificação enviada com sucesso! Response: {Response}", response);
            
            return true;
        }
        catch (FirebaseMessagingException ex)
        {
            // Every messaging failure ends in false, so callers cannot tell a bad token from a
            // service outage.
            _logger.LogError(ex, "❌ Erro ao enviar notificação Firebase. Código: {ErrorCode}", ex.MessagingErrorCode);
            
            // Tokens inválidos
            if (ex.MessagingErrorCode == MessagingErrorCode.InvalidArgument ||
                ex.MessagingErrorCode == MessagingErrorCode.Unregistered)
            {
                // The token is logged only in masked form. Nothing here removes it from storage.
                _logger.LogWarning("⚠️ Token FCM inválido ou não registrado (masked: {TokenMasked})", SecurityHelper.MaskToken(fcmToken));
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erro inesperado ao enviar notificação Firebase");
            return false;
        }
    }

    /// <summary>
    /// Envia notificação para múltiplos dispositivos de um usuário
    /// </summary>
    public async Task<bool> EnviarNotificacaoParaUsuarioAsync(
        int usuarioId, 
        string titulo, 
        string mensagem, 
        Dictionary<string, string>? dados = null)
    {
        _logger.LogWarning("⚠️ EnviarNotificacaoParaUsuarioAsync não implementado ainda. UsuarioId: {UsuarioId}", usuarioId);
        return false;
    }
}
