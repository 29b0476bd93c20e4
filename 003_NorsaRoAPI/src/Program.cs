/*
 * Boots the ASP.NET Core API in one Main method: services are registered on the builder first,
 * then the built app gets its middleware pipeline and endpoints, and Run blocks until shutdown.
 * Registration covers telemetry, JSON, JWT authentication with an admin policy, rate limiting, a
 * database context for one of three providers, data protection keys and the application services.
 * Pipeline order matters: the exception handler wraps everything, forwarded headers set the client
 * IP before the rate limiter reads it, and authentication runs before rate limiting so per-user
 * partitions work. Desktop, Development and Edition settings switch branches throughout.
 */
using NorsaRo.API.Middleware;
using NorsaRo.API.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Migracao;
using NorsaRo.API.Services.Conversao;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OpenApi.Models;
using System.Text;
using NorsaRo.API.Mcp;
using NorsaRo.API.Services.Json;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using OpenTelemetry.Metrics;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using System.Net;
using NorsaRo.API.Services.Security;
using NorsaRo.API.Services.Desktop;
using Microsoft.AspNetCore.HttpOverrides;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

/// <summary>
/// Holds only the entry point and has no fields, so all state lives in the builder, the service
/// container and the built app.
/// </summary>
public class Program
{
    /// <summary>
    /// Runs synchronously and does not return until the host stops. The Npgsql switch comes first
    /// so it is already set when any database code reads it. Every service registration must come
    /// before builder.Build, and every app.Use call after it runs in the order written.
    /// </summary>
    private static void Main(string[] args)
    {
        // Permite DateTime com Kind=Unspecified em colunas timestamp with time zone.
        // Sem isso, Npgsql 7+ rejeita quando Convert.ToDateTime produz Kind=Local
        // (caso de production via user-secrets, onde o ConnectionString DSN-style
        // omite Kind=Utc). Backdates de venda manual (Compartilhado_VendaParcela_
        // Create / Compartilhado_Venda_Create) falhavam em prod antes deste switch.
        System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        Console.WriteLine("[STARTUP] Phase 0: Creating builder...");
        // CreateBuilder loads the default configuration sources, such as appsettings files,
        // environment variables and command-line arguments, before anything below reads
        // builder.Configuration.
        var builder = WebApplication.CreateBuilder(args);

        // Desktop edition: stable, attached config files (user-secrets disabled for Local).
        builder.AddDesktopConfiguration();

        // Configure structured logging with application timestamps
        builder.Logging.AddSimpleConsole(options =>
        {
            // The trailing space keeps the timestamp from running into the text that the simple
            // console formatter writes next on each line.
            options.TimestampFormat = "yyyy-MM-dd HH:mm:ss ";
        });

        Console.WriteLine("[STARTUP] Phase 1: OpenTelemetry...");
        // Configure OpenTelemetry
        if (builder.Configuration.GetValue<bool>("OpenTelemetry:Enabled", true))
        {
            builder.Logging.AddOpenTelemetry(options =>
            {
                options.SetResourceBuilder(
                    OpenTelemetry.Resources.ResourceBuilder.CreateDefault()
                        .AddService("NorsaRo.API"))
                    .AddConsoleExporter();
            });
        }
        
        if (builder.Configuration.GetValue<bool>("OpenTelemetry:Enabled", true))
        {
            // Traces cover incoming ASP.NET Core requests, outgoing HttpClient calls and SqlClient
            // commands, while metrics cover requests and HttpClient; every signal registered here
            // goes to the console exporter.
            builder.Services.AddOpenTelemetry()
                .ConfigureResource(resource => resource.AddService("NorsaRo.API"))
                .WithTracing(tracing => tracing
                    .AddAspNetCoreInstrumentation()
                    .AddHttpClientInstrumentation()
                    .AddSqlClientInstrumentation()
                    .AddConsoleExporter())
                .WithMetrics(metrics => metrics
                    .AddAspNetCoreInstrumentation()
                    .AddHttpClientInstrumentation()
                    .AddConsoleExporter());
        }
        Console.WriteLine("[STARTUP] Phase 1: OpenTelemetry DONE");

        Console.WriteLine("[STARTUP] Phase 2: AddControllers...");
        // Configuração de JSON para lidar com ciclos
        // Entidades são recebidas direto no corpo (ex.: POST api/Contas com Conta) e suas navegações
        // (Banco, Usuario) não vêm no JSON: não-anuláveis não viram [Required] implícito.
        builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddJsonOptions(options =>
        {
            // IgnoreCycles writes null in place of an object that is already being serialized
            // higher up the same path, such as a child entity whose navigation points back to its
            // parent, instead of throwing on the loop.
            options.JsonSerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
            options.JsonSerializerOptions.Converters.Add(new StringTrimConverter());  // Trim strings in requests
            
            // Em Development, unifica indentação do JSON (legibilidade no Swagger).
            // Em produção deixa compacto pra reduzir tamanho de payload.
            if (builder.Environment.IsDevelopment())
            {
                options.JsonSerializerOptions.WriteIndented = true;
            }
        });

        // Lets services outside controllers read the current HttpContext through
        // IHttpContextAccessor.
        builder.Services.AddHttpContextAccessor();

        // Configuração de Autenticação JWT
        builder.Services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                // This lambda runs when the bearer options are first resolved, not while this line
                // executes, so a missing Jwt:Key throws InvalidOperationException at that point.
                // The key's UTF-8 bytes become the symmetric signing key, so a token passes only
                // if it is signed with the same secret, carries the configured issuer and
                // audience, and has not expired.
                var key = builder.Configuration["Jwt:Key"] 
                    ?? throw new InvalidOperationException("JWT Key is missing in configuration.");
                    
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = builder.Configuration["Jwt:Issuer"],
                    ValidAudience = builder.Configuration["Jwt:Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key))
                };
            });

        // ─── Authorization Policies (Role-Based Access Control) ───
        // AdminOnly: Enforces 'Admin' role claim on controllers/endpoints.
        // A valid JWT alone is NOT sufficient — user must hold Admin role.
        builder.Services.Configure<AdminAllowlistOptions>(
            builder.Configuration.GetSection("AdminAllowlist"));
        // Registered as an IAuthorizationHandler so the authorization service finds it when
        // evaluating AdminEmailAllowlistRequirement; as a singleton it is created once and shared
        // by all requests.
        builder.Services.AddSingleton<IAuthorizationHandler, AdminEmailAllowlistHandler>();
        builder.Services.AddScoped<IAdminAlertService, AdminAlertService>();

        builder.Services.AddAuthorization(options =>
        {
            // Both parts must succeed: a token holding the Admin role is still denied when the
            // allowlist requirement is not met by its handler.
            options.AddPolicy("AdminOnly", policy =>
            {
                policy.RequireRole("Admin");
                policy.Requirements.Add(new AdminEmailAllowlistRequirement());
            });
        });

        builder.Services.AddRateLimiter(options =>
        {
            // Any request refused by a named policy or by the global limiter receives 429 instead
            // of the middleware's default 503.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            // Auth endpoints (login/register): 5/min per IP
            options.AddPolicy("auth", httpContext =>
            {
                // Every caller whose RemoteIpAddress is null shares the single 'ip:unknown'
                // bucket. The address read here is the one left after forwarded headers are
                // applied, since UseRateLimiter runs later in the pipeline.
                var ipKey = "ip:" + (httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown");
                // Fixed window with QueueLimit 0: within one minute the first five requests from
                // an IP pass and the sixth is rejected at once with 429; the count resets when the
                // window ends rather than sliding.
                return RateLimitPartition.GetFixedWindowLimiter(ipKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 5,
                    Window = TimeSpan.FromMinutes(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 0
                });
            });

            // Registration: 3/min per IP
            options.AddPolicy("registration", httpContext =>
            {
                var ipKey = "ip:" + (httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown");
                // Same shape as the auth policy but with three permits, so a fourth registration
                // attempt from one IP inside the same window is refused.
                return RateLimitPartition.GetFixedWindowLimiter(ipKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 3,
                    Window = TimeSpan.FromMinutes(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 0
                });
            });

            // Vínculo Pluggy: 30/min per IP — limite permissivo pra absorver múltiplos
            // Items criados em sequência com account-selection (proxy de UX 2 taps:
            // 1 Item = 1 banco; usuário com 3 bancos = 3 Items) + retries de frontend.
            options.AddPolicy("vinculo", httpContext =>
            {
                var ipKey = "ip:" + (httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown");
                // Thirty permits per IP per minute with no queue, so the thirty-first call in one
                // window is refused immediately.
                return RateLimitPartition.GetFixedWindowLimiter(ipKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 30,
                    Window = TimeSpan.FromMinutes(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 0
                });
            });

            // General: 100/min
            options.AddFixedWindowLimiter("general", config =>
            {
                // Unlike the per-IP policies, this limiter is not partitioned: one shared counter
                // of 100 permits per minute covers every request using the 'general' policy,
                // across all clients.
                config.PermitLimit = 100;
                config.Window = TimeSpan.FromMinutes(1);
                config.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
                // Up to two extra requests wait for the next window, oldest first, before more are
                // refused; in one minute the 101st and 102nd calls queue and the 103rd gets 429.
                config.QueueLimit = 2;
            });

            // AI/LLM insights: 60/min per user (UsuarioId claim from JWT, IP otherwise)
            // Separate bucket so LLM traffic doesn't eat the general API quota.
            options.AddPolicy("ai", httpContext =>
            {
                // context.User is filled here only because UseAuthentication runs before
                // UseRateLimiter. A caller with UsuarioId 42 is counted under 'user:42', while
                // anonymous calls fall back to the client IP, so signed-in users behind one
                // address do not share a bucket.
                var userId = httpContext.User?.Claims?.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                var key = !string.IsNullOrEmpty(userId) ? $"user:{userId}" : $"ip:{httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown"}";
                return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 60,
                    Window = TimeSpan.FromMinutes(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 0
                });
            });

            // GLOBAL LIMITER for all controllers/endpoints.
            // Protege endpoints anônimos (login/forgot-password/apple) contra abuso,
            // mantendo UX do usuário logado: chave por UsuarioId (JWT) quando disponível.
            // 600/min = ~10 req/sec por usuário — margem para sync mobile bursty.
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                // Outside desktop every request passes this limiter in addition to any endpoint
                // policy, and both must grant a permit. The same user-or-IP key scheme as the 'ai'
                // policy applies, but with 600 permits per minute.
                var userId = context.User?.Claims?.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                var key = !string.IsNullOrEmpty(userId) ? $"user:{userId}" : $"ip:{context.Connection.RemoteIpAddress?.ToString() ?? "unknown"}";
                return RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 600,
                    Window = TimeSpan.FromMinutes(1)
                    // No queue: reject immediately to protect the server.
                });
            });
        });

        // Configuração do DbContext
        Console.WriteLine("[STARTUP] Phase 3: Database connection...");
        // Provider names compare case-insensitively: 'postgresql' selects PostgresConnection,
        // 'sqlite3' selects SqliteConnection, and a missing setting or any other value, including
        // 'SqlServer', falls through to ProductionConnection and the SQL Server provider.
        var dbProvider = builder.Configuration["Database:Provider"] ?? "SqlServer";
        bool isSqlite = dbProvider.Equals("Sqlite", StringComparison.OrdinalIgnoreCase) 
                     || dbProvider.Equals("SQLite3", StringComparison.OrdinalIgnoreCase);
        bool isPostgres = dbProvider.Equals("Postgres", StringComparison.OrdinalIgnoreCase)
                       || dbProvider.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase)
                       || dbProvider.Equals("Npgsql", StringComparison.OrdinalIgnoreCase);

        // Determine connection string key based on provider
        var connectionKey = isSqlite 
            ? "SqliteConnection"
            : isPostgres ? "PostgresConnection" : "ProductionConnection";

        var connectionString = builder.Configuration.GetConnectionString(connectionKey);
        Console.WriteLine($"[DATABASE] Using connection: {connectionKey}");

        if (string.IsNullOrEmpty(connectionString))
        {
            Console.WriteLine($"[WARN] Connection string '{connectionKey}' not found via GetConnectionString. Checking root configuration...");
            // This fallback reads a configuration key whose name literally contains the double
            // underscore; the environment-variable provider maps '__' to ':', so a variable in
            // that form is already found by GetConnectionString above.
            connectionString = builder.Configuration[$"ConnectionStrings__{connectionKey}"];
        }

        // Fail Fast se a string não for encontrada
        if (string.IsNullOrEmpty(connectionString))
        {
            // Throwing here stops startup before the host is built, and the message names both the
            // provider and the expected key.
            Console.Error.WriteLine($"[CRITICAL] Connection String '{connectionKey}' is NULL or EMPTY! Application cannot start.");
            throw new InvalidOperationException($"CRITICAL: Connection string '{connectionKey}' not found. " +
                $"For Database:Provider={dbProvider} expected ConnectionStrings:{connectionKey} (user-secrets ou env var ConnectionStrings__{connectionKey}).");
        }
        else
        {
             // Only the length is printed, never the string itself, which can contain credentials.
             Console.WriteLine($"[DATABASE] SUCCESS: Connection string '{connectionKey}' found (Length: {connectionString.Length}).");
        }
        
        // Configuração do Data Protection (Chave Persistente)
        var dpKeysBase64 = builder.Configuration["DataProtection:KeysBase64"] ?? Environment.GetEnvironmentVariable("DATAPROTECTION_KEYS_BASE64");
        // The application name isolates protected payloads: data protected under 'NorsaRo' can
        // only be unprotected by an app using the same name and key ring.
        var dpBuilder = builder.Services.AddDataProtection()
            .SetApplicationName("NorsaRo");

        // The setting holds base64 of the key ring XML, and configuration is checked before the
        // raw environment variable. Convert.FromBase64String throws FormatException on malformed
        // text, which aborts startup.
        if (!string.IsNullOrEmpty(dpKeysBase64))
        {
            Console.WriteLine("[DATAPROTECTION] Using fixed key from DATAPROTECTION_KEYS_BASE64");
            var keysXml = Encoding.UTF8.GetString(Convert.FromBase64String(dpKeysBase64));
            dpBuilder.AddKeyManagementOptions(options =>
            {
                options.XmlRepository = new InMemoryXmlRepository(keysXml);
            });
        }
        else if (DesktopEnvironment.IsDesktop(builder.Environment))
        {
            dpBuilder.PersistKeysForDesktop();
        }
        else
        {
            Console.WriteLine("[DATAPROTECTION] WARNING: No DATAPROTECTION_KEYS_BASE64 set; keys persisted to filesystem (may not survive restarts)");
            // Keys are written to a .dp-keys folder under the content root, so every instance that
            // must read the same protected data needs access to that folder.
            dpBuilder.PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, ".dp-keys")));
        }

        builder.Services.AddSingleton<ISensitiveDataProtector, SensitiveDataProtector>();

        builder.Services.AddDesktopEdition(builder.Configuration);

        Console.WriteLine("[DATABASE] Provider: " + dbProvider);

        // All three providers use split queries, so a query with several included collections is
        // sent as one SQL statement per collection instead of a single join whose rows multiply;
        // results can reflect changes made between those statements.
        builder.Services.AddDbContext<AlvaVanContext>(options =>
        {
            if (isSqlite)
            {
                // Only the SQLite branch adds the collation interceptor; the other providers get
                // none.
                options.UseSqlite(connectionString, sqlite => sqlite.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
                // Interceptor de collation para SQLite.
                options.AddInterceptors(new SqliteCollationInterceptor());
            }
            else if (isPostgres)
            {
                options.UseNpgsql(connectionString, npg => npg.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
            }
            else
            {
                options.UseSqlServer(connectionString, sqlOptions => sqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
            }
            
            // Suppress FirstWithoutOrderByAndFilter warning
            options.ConfigureWarnings(warnings =>
                warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.FirstWithoutOrderByAndFilterWarning));
        });
        


        // Register AppAudit logger (off by default; enable via APP_AUDIT_LEVEL env var)
        Console.WriteLine("[STARTUP] Phase 4: Registering services...");
        {
            // Configuration wins over the raw environment variable and 'OFF' is the default.
            // Parsing ignores case, so 'off' and 'OFF' both give Off, and any text that is not an
            // AppAuditLevel name also falls back to Off.
            var appAuditLevelStr = builder.Configuration["APP_AUDIT_LEVEL"] 
                ?? Environment.GetEnvironmentVariable("APP_AUDIT_LEVEL")
                ?? "OFF";
            if (!Enum.TryParse<AppAuditLevel>(appAuditLevelStr, ignoreCase: true, out var appAuditLevel))
                appAuditLevel = AppAuditLevel.Off;

            // With Off, a no-op logger is registered so resolving IAppAuditLogger still succeeds
            // everywhere, including in the exception handler below.
            if (appAuditLevel == AppAuditLevel.Off)
            {
                builder.Services.AddSingleton<IAppAuditLogger, NoOpAppAuditLogger>();
            }
            else
            {
                // The real logger is a singleton, so it receives IServiceScopeFactory rather than
                // a scoped service; the parsed level is captured by the factory lambda.
                builder.Services.AddSingleton<IAppAuditLogger>(sp =>
                    new AppAuditLogger(
                        sp.GetRequiredService<IServiceScopeFactory>(),
                        sp.GetRequiredService<ILogger<AppAuditLogger>>(),
                        appAuditLevel));
            }
            Console.WriteLine($"[STARTUP] APP_AUDIT_LEVEL = {appAuditLevel}");
        }

        // Cache em memória
        builder.Services.AddMemoryCache();
        
        // Injeção de Apple Token Validator
        builder.Services.AddHttpClient<IAppleTokenValidator, AppleTokenValidator>(c =>
        {
            // Token validation calls fail after ten seconds instead of HttpClient's default of
            // 100.
            c.Timeout = TimeSpan.FromSeconds(10);
        });
        
        // Injeção de Serviços de Importação
        builder.Services.AddScoped<IOfxParserService, OfxParserService>();
        builder.Services.AddScoped<ICsvParserService, CsvParserService>();
        builder.Services.AddScoped<IBalanceAnchorService, BalanceAnchorService>();
        builder.Services.AddScoped<ITransactionMatchingService, TransactionMatchingService>();
        builder.Services.AddScoped<ITransferDetectionService, TransferDetectionService>();
        builder.Services.AddScoped<IInvoicePaymentTransferHelper, InvoicePaymentTransferHelper>();
        builder.Services.AddScoped<IFaturaEscritaGuard, FaturaEscritaGuard>();
        builder.Services.AddScoped<IPluggyBillPaymentDetector, PluggyBillPaymentDetector>();
        builder.Services.AddScoped<IPluggyHistoryImporter, PluggyHistoryImporter>();
        builder.Services.AddScoped<IIntraUserTransferHelper, IntraUserTransferHelper>();
        builder.Services.AddScoped<IOfxTransferDetectionService, OfxTransferDetectionService>();

        // Importador de migração
        builder.Services.AddMigracaoImportador();
        
        // Motor Universal Compartilhado (Titular / Socio)
        builder.Services.AddSingleton<NorsaRo.API.Services.SharedAccount.ContaCompartilhadaFeature>();
        builder.Services.AddScoped<NorsaRo.API.Services.SharedAccount.ISharedAccountResolver, NorsaRo.API.Services.SharedAccount.SharedAccountResolver>();
        builder.Services.AddScoped<NorsaRo.API.Services.SharedAccount.IInviteActivationService, NorsaRo.API.Services.SharedAccount.InviteActivationService>();
        // Email transacional: pilha OneSignal primary + SafetyNet secondary.
        // Concreto OneSignal registrado como scoped pra ser resolvido pelo SafetyNet.
        builder.Services.AddScoped<NorsaRo.API.Services.Email.OneSignalEmailProvider>();
        // IEmailProvider is built by hand so the SafetyNet wrapper receives the concrete OneSignal
        // provider as its first dependency; both are scoped, so each is created once per request
        // scope.
        builder.Services.AddScoped<NorsaRo.API.Services.Email.IEmailProvider>(sp =>
            new NorsaRo.API.Services.Email.SafetyNetEmailProvider(
                sp.GetRequiredService<NorsaRo.API.Services.Email.OneSignalEmailProvider>(),
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<ILogger<NorsaRo.API.Services.Email.SafetyNetEmailProvider>>()));
        // Facade fina que controllers continuam injetando — preserva API existente.
        builder.Services.AddScoped<IEmailService, EmailService>();

        builder.Services.Configure<NorsaRo.API.Services.Billing.PurchaseValidationOptions>(
            builder.Configuration.GetSection("Billing"));
        builder.Services.AddSingleton<NorsaRo.API.Services.Billing.GooglePlayPurchaseValidator>();
        builder.Services.AddScoped<NorsaRo.API.Services.Billing.ApplePurchaseValidator>();
        // Consumers ask IHttpClientFactory for the 'AppleStoreKit' name to get a client with a
        // 15-second timeout.
        builder.Services.AddHttpClient("AppleStoreKit", c => c.Timeout = TimeSpan.FromSeconds(15));

        // Discord notifications
        builder.Services.AddHttpClient<NorsaRo.API.Services.DiscordNotificationService>();
        builder.Services.AddScoped<IDiscordNotificationService, NorsaRo.API.Services.DiscordNotificationService>();
        builder.Services.AddScoped<IBillingHistoryService, BillingHistoryService>();
        builder.Services.AddScoped<NorsaRo.API.Services.Billing.IBillingConflictDetector, NorsaRo.API.Services.Billing.BillingConflictDetector>();

        // MercadoPago (Checkout Pro / Preapproval)
        builder.Services.Configure<NorsaRo.API.Services.MercadoPago.MercadoPagoOptions>(
            builder.Configuration.GetSection("MercadoPago"));
        builder.Services.AddHttpClient<NorsaRo.API.Services.MercadoPago.IMercadoPagoClient,
            NorsaRo.API.Services.MercadoPago.MercadoPagoClient>();
        builder.Services.AddSingleton<NorsaRo.API.Services.MercadoPago.IMercadoPagoSignatureValidator,
            NorsaRo.API.Services.MercadoPago.MercadoPagoSignatureValidator>();

        // Each of the three AI services gets its own typed client with a five-minute timeout; only
        // LocalLlmService is bound to IAIService, so the other two are reached by their class
        // types.
        builder.Services.AddHttpClient<LocalLlmService>(c => c.Timeout = TimeSpan.FromMinutes(5));
        builder.Services.AddHttpClient<OpenAIService>(c => c.Timeout = TimeSpan.FromMinutes(5));
        builder.Services.AddHttpClient<GeminiService>(c => c.Timeout = TimeSpan.FromMinutes(5));
        builder.Services.AddScoped<IAIService, LocalLlmService>();
        builder.Services.AddSingleton<IFirebaseService, FirebaseService>();
        // The parameterless call registers IHttpClientFactory for services that create plain,
        // unnamed clients.
        builder.Services.AddHttpClient(); // Factory para Push Notifications
        builder.Services.AddScoped<IOneSignalService, OneSignalService>();
        builder.Services.AddScoped<IMarketingSegmentService, MarketingSegmentService>();
        builder.Services.AddScoped<IMarketingDispatchService, MarketingDispatchService>();
        builder.Services.AddScoped<IAlertaService, AlertaService>();
        builder.Services.AddSingleton<IScreenKnowledgeProvider, ScreenKnowledgeProvider>();
        builder.Services.AddScoped<IAiAssistantService, AiAssistantService>();
        builder.Services.AddScoped<IPurchaseSimulationService, PurchaseSimulationService>();
        builder.Services.AddScoped<IGoalNegotiationService, GoalNegotiationService>();
        // Reconciliação fatura cartão Pluggy ↔ Transacoes
        builder.Services.AddScoped<FaturaReconciliacaoService>();
        
        // Integração Pluggy — Client + Queue (HTTP-Only)
        builder.Services.AddHttpClient<IPluggyApiClient, PluggyApiClient>(c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
        });
        // A singleton, so every scope that resolves it shares one queue instance.
        builder.Services.AddSingleton<PluggyWebhookQueue>();
        
        // Confirmação automática de compra por transações Pluggy.
        builder.Services.AddScoped<PluggyAutoConfirmService>();

        // Pluggy workers (webhook processor, loan reminder, billing reconciliation) são Cloud-only.
        // Em Local não consomem fila nem reconciliam billing.
        bool isLocal = string.Equals(builder.Configuration["Edition"], "Local", StringComparison.OrdinalIgnoreCase);
        // Edition is compared case-insensitively, so 'local' or 'LOCAL' both skip these three
        // hosted services, while a missing Edition counts as not Local and registers them.
        // MonthlyClosingService below is registered in every edition.
        if (!isLocal)
        {
            builder.Services.AddHostedService<PluggyWebhookProcessor>();
            builder.Services.AddHostedService<LoanPaymentReminderService>();
            builder.Services.AddHostedService<BillingReconciliationService>();
        }
        builder.Services.AddHostedService<MonthlyClosingService>();
        
        // Conversão
        builder.Services.AddConversao();

        // Modo Local — overrides de entitlement.
        builder.Services.AddDesktopEntitlementOverride(builder.Configuration);

        // Detecção e desvinculação automática de items Pluggy desativados pelo banco
        builder.Services.AddScoped<IPluggyConnectionCleaner, PluggyConnectionCleaner>();

        // Investment yield: picks current vs withdrawal value based on whether balance hit 0
        builder.Services.AddScoped<IInvestmentYieldCalculator, InvestmentYieldCalculator>();
        
        // Carnê Leão service (IRPF)
        builder.Services.AddScoped<ICarneLeoService, CarneLeoService>();

        // Anexos S3/MinIO de lançamentos.
        builder.Services.AddScoped<MinioStorageService>();
        // TryAddScoped keeps any IAttachmentStorage registered before this line; otherwise the
        // interface resolves to the same scoped MinioStorageService instance the concrete
        // registration creates, so both share one object per scope.
        builder.Services.TryAddScoped<IAttachmentStorage>(sp => sp.GetRequiredService<MinioStorageService>());

        // Database Comparison (for admin debugging)
        builder.Services.AddScoped<DatabaseComparisonService>();

        // AI "Match da Web" para lançamentos não casados.
        builder.Services.AddScoped<IAIMatchingService, AIMatchingService>();

        // ─── Painel de LLM (AI Observability) ───
        // Pricing, registro de uso e painel admin.
        builder.Services.AddSingleton<NorsaRo.API.Services.Llm.ILlmPricing, NorsaRo.API.Services.Llm.LlmPricing>();
        builder.Services.AddSingleton<NorsaRo.API.Services.Llm.ILlmUsageRecorder, NorsaRo.API.Services.Llm.LlmUsageRecorder>();
        builder.Services.AddScoped<NorsaRo.API.Services.Llm.ILlmPainelService, NorsaRo.API.Services.Llm.LlmPainelService>();

        // Monthly Report PDF generation
        builder.Services.AddScoped<IMonthlyReportService, MonthlyReportService>();


        // Registrar o Servidor MCP
        Console.WriteLine("[STARTUP] Registering MCP Server...");
        builder.Services.AddSingleton<IMcpCallerContext, McpCallerContext>();
        // WithToolsFromAssembly scans this assembly for tool types, so adding a tool needs no
        // registration here, and WithHttpTransport serves them over HTTP at the path mapped below.
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithToolsFromAssembly();

        // Configuração do CORS
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowedOrigins", policy =>
            {
                // The list starts with the fixed production origins and grows with the desktop and
                // Development additions below; it is built when the policy is configured.
                var origins = new List<string>
                {
                    "https://web.example",
                    "https://portal.example",
                    "https://www.portal.example"
                };
                if (DesktopEnvironment.IsDesktop(builder.Environment))
                {
                    var desktopOrigins = builder.Configuration["Desktop:WebOrigins"];
                    // Desktop origins are comma-separated, with whitespace trimmed and empty
                    // pieces dropped, so 'a, ,b' adds two origins.
                    if (!string.IsNullOrWhiteSpace(desktopOrigins))
                        origins.AddRange(desktopOrigins.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    else
                        Console.WriteLine("[CORS] AVISO: Desktop sem Desktop:WebOrigins — o Web local sera bloqueado pelo browser.");
                }

                if (builder.Environment.IsDevelopment())
                {
                    origins.AddRange(new[]
                    {
                        "http://localhost:5266",
                        "https://localhost:7143",
                        "http://localhost:5200", // Web
                        "http://localhost:5288", // Added for local HTTP Web
                        "http://localhost:5000", // desktop Docker
                        "http://10.10.0.165:5200", // Mobile Dev (Web runner via IP)
                        "http://10.10.0.165:5000", // Desktop Docker na rede
                        "http://homlocal.web.example", // Desktop Web via proxy local
                        "https://homlocal.web.example",
                        "http://api-hom.web.example", // API HOM
                        "https://api-hom.web.example"
                    });
                }

                // Origins match exactly, and browsers may send only the listed methods and headers
                // cross-origin. The CORS library does not allow credentials together with
                // AllowAnyOrigin, so an explicit origin list is required here.
                policy.WithOrigins(origins.ToArray())
                      .WithMethods("GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS")
                      .WithHeaders("Content-Type", "Authorization", "Accept", "X-Requested-With", "X-API-Key")
                      .AllowCredentials(); 
            });
        });


        // Configuração do Swagger
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "NorsaRo API", Version = "v1" });

            // Document filters act on the finished Swagger document, so whatever this filter
            // changes affects only the documentation, not routing.
            c.DocumentFilter<NorsaRo.API.Filters.HideAiRoutesDocumentFilter>();

            // With Type ApiKey, Swagger UI sends the entered text verbatim in the Authorization
            // header, so the user must type the 'Bearer ' prefix as the description's example
            // shows.
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                Description = "JWT Authorization header using the Bearer scheme. Example: \"Authorization: Bearer {token}\"",
                Name = "Authorization",
                In = ParameterLocation.Header,
                Type = SecuritySchemeType.ApiKey,
                Scheme = "Bearer"
            });
            // This global requirement marks every documented operation as needing the Bearer
            // scheme; the empty array lists no scopes, as non-OAuth schemes expect.
            c.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        }
                    },
                    new string[] { }
                }
            });
        });

        Console.WriteLine("[STARTUP] Phase 5: Building app...");
        // After Build the service collection can no longer change; everything below configures the
        // request pipeline on app.
        var app = builder.Build();
        Console.WriteLine("[STARTUP] Phase 5: App built OK");

        // Fail-fast em produção: webhook secrets obrigatórios não podem cair em empty.
        if (app.Environment.IsProduction())
        {
            // Runs only in the Production environment and before Run, so a missing webhook secret
            // stops the process before it listens; a whitespace-only value counts as missing.
            // Adding keys to this array makes them mandatory too.
            var requiredSecrets = new[]
            {
                "Pluggy:WebhookSecret"
            };
            foreach (var key in requiredSecrets)
            {
                if (string.IsNullOrWhiteSpace(builder.Configuration[key]))
                {
                    throw new InvalidOperationException(
                        $"[STARTUP] Secret obrigatório em produção: '{key}'. " +
                        $"Configurar via GCP Secret Manager ou env var antes do deploy.");
                }
            }
            Console.WriteLine("[STARTUP] Webhook secrets validados OK");
        }

        // Handler de erros global
        app.UseExceptionHandler(errorApp =>
        {
            // Registered first, so it wraps every middleware added after it; when a later
            // component throws, this delegate runs with the exception available through
            // IExceptionHandlerFeature.
            errorApp.Run(async context =>
            {
                var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
                var exceptionHandler = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                var exception = exceptionHandler?.Error;

                // Admin login de IP fora da allowlist retorna 403 ao cliente, NÃO 500.
                // Loga como warning e devolve mensagem de acesso restrito.
                if (exception is NorsaRo.API.Controllers.AdminLoginIpNegadoException negado)
                {
                    // This exception is answered with 403 and returns early, so it is neither
                    // logged as an error nor written to the audit log.
                    logger.LogWarning("[SECURITY] 403 de login administrativo. IP visto: {Ip}", negado.IpVisto);
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync("{\"message\":\"Acesso administrativo restrito a rede autorizada.\"}");
                    return;
                }

                // When no exception is available, logging and auditing are skipped but the
                // response is still 500.
                if (exception != null)
                {
                    logger.LogError(exception, "Unhandled exception on {Method} {Path}", context.Request.Method, context.Request.Path);

                    // Persiste a exceção no audit log quando habilitado.
                    try
                    {
                        // GetService returns null instead of throwing, and the pattern also
                        // requires IsEnabled, so the no-op logger path writes nothing.
                        var auditLogger = context.RequestServices.GetService<NorsaRo.API.Services.IAppAuditLogger>();
                        if (auditLogger is { IsEnabled: true })
                        {
                            var uid = context.User?.FindFirst("UsuarioId")?.Value;
                            // UsuarioId must fit in a short: '123' is stored, while '40000' or a
                            // missing claim becomes null.
                            short? parsedUid = short.TryParse(uid, out var u) ? u : null;
                            var traceId = context.TraceIdentifier;
                            Guid? parsedCorr = null;
                            if (!string.IsNullOrEmpty(traceId))
                            {
                                // MD5 yields exactly the 16 bytes a Guid needs, so the same trace
                                // identifier always maps to the same correlation Guid and entries
                                // for one request can be grouped.
                                var h = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(traceId));
                                parsedCorr = new Guid(h);
                            }
                            var metadata = $"{{\"method\":\"{context.Request.Method}\",\"path\":\"{context.Request.Path}\"}}";
                            await auditLogger.LogErrorAsync(
                                "UNHANDLED",
                                $"{context.Request.Method} {context.Request.Path}",
                                exception,
                                parsedUid,
                                null,
                                null,
                                null,
                                metadata,
                                parsedCorr);
                        }
                    }
                    catch (Exception auditEx)
                    {
                        // Audit failures are logged and swallowed so the client still receives the
                        // 500 response below.
                        logger.LogWarning(auditEx, "[APP AUDIT] Failed to persist unhandled exception");
                    }
                }

                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "application/json";

                // Only Development puts the exception message in 'detail'; other environments
                // return the generic message alone.
                if (app.Environment.IsDevelopment())
                {
                    await context.Response.WriteAsJsonAsync(new { 
                        message = "Erro interno do servidor", 
                        detail = exception?.Message
                    });
                }
                else
                {
                    await context.Response.WriteAsJsonAsync(new { message = "Erro interno do servidor" });
                }
            });
        });

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment() || DesktopEnvironment.IsDesktop(app.Environment))
        {
            // Swagger UI is exposed in Development and on desktop; everywhere else HSTS tells
            // browsers to use HTTPS for this host instead.
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        else
        {
            app.UseHsts();
        }

        // CORS runs before authentication and rate limiting, so preflight requests are answered
        // without a token and without consuming permits.
        app.UseCors("AllowedOrigins");

        // Headers estritos de segurança da API (defense-in-depth). A API é JSON-only,
        // então CSP "default-src 'none'" nega tudo. Aplicado a todas as respostas.
        app.Use(async (context, next) =>
        {
            // Appended before next() because response headers cannot be changed once downstream
            // code has started writing the body.
            context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
            context.Response.Headers.Append("X-Frame-Options", "DENY");
            context.Response.Headers.Append("Referrer-Policy", "strict-origin-when-cross-origin");
            context.Response.Headers.Append("Permissions-Policy",
                "camera=(), microphone=(), geolocation=(), payment=(), usb=()");
            context.Response.Headers.Append("Cross-Origin-Opener-Policy", "same-origin");
            context.Response.Headers.Append("Cross-Origin-Resource-Policy", "same-site");
            context.Response.Headers.Append("Content-Security-Policy",
                "default-src 'none'; frame-ancestors 'none'; base-uri 'none';");
            await next();
        });

        // Request logging middleware (somente em Development).
        if (app.Environment.IsDevelopment())
        {
            app.Use(async (context, next) =>
            {
                // The path test is a case-sensitive substring match, so a lower-case
                // '/api/movimentacoes' is not logged; only POST and PUT are logged, at Debug
                // level.
                if (context.Request.Path.Value?.Contains("/api/Movimentacoes") == true)
                {
                    if (context.Request.Method == "POST" || context.Request.Method == "PUT")
                    {
                        var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
                        logger.LogDebug("[REQUEST] {Method} {Path}", context.Request.Method, context.Request.Path);
                    }
                }
                await next();
            });
        }

        // Static files are served here, before forwarded headers, authentication and rate
        // limiting, so a matching file is returned without any of those checks.
        app.UseStaticFiles(); // Habilitar arquivos estáticos (imagens de parcelas)
        // Fonte de verdade do IP de cliente: X-Forwarded-For. KnownProxies/KnownIPNetworks
        // vazios = trust-all, logo o último hop (proxy mais próximo) é confiado. Em produção
        // sempre há um proxy confiável na frente da API. Desktop fica fora: localhost direto,
        // sem proxy antes da API, e trust-all lá permitiria spoofing de origem.
        var forwardedOptions = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            ForwardLimit = 1 // único hop: o proxy mais próximo (o que ele escreve é o IP real do cliente)
        };
        // Outside desktop, the last X-Forwarded-For entry replaces RemoteIpAddress and the proto
        // header sets the request scheme, before the rate limiter builds its IP keys.
        if (!DesktopEnvironment.IsDesktop(app.Environment))
        {
            forwardedOptions.KnownIPNetworks.Clear();
            forwardedOptions.KnownProxies.Clear();
            app.UseForwardedHeaders(forwardedOptions);
        }

        // Desktop Edition: blocks non-localhost requests (defense in depth + loopback bind)
        if (DesktopEnvironment.IsDesktop(app.Environment))
        {
            // Placed ahead of authentication, so requests it turns away never reach token
            // validation.
            app.UseMiddleware<NorsaRo.API.Services.Desktop.LocalOnlyMiddleware>();
        }

        // Admin IP allowlist
        app.UseMiddleware<AdminIpAllowlistMiddleware>();
        // Authentication fills context.User from the bearer token here, after the admin IP
        // allowlist middleware has already run without it; authorization then applies policies
        // such as AdminOnly to the endpoint.
        app.UseAuthentication();
        app.UseAuthorization();

        // Desktop edition roda loopback-only (sem rate limit).
        if (!DesktopEnvironment.IsDesktop(app.Environment))
        {
            // Also placed after UseAuthentication, so the UsuarioId claim exists when the global
            // and 'ai' limiters compute their partition keys; on desktop no limiter runs at all.
            app.UseRateLimiter();  // DEVE vir AFTER UseCors()
        }
        

        // Middleware de API Key para MCP
        app.UseMiddleware<McpApiKeyMiddleware>();

        // Mapear rotas do MCP
        app.MapMcp("/mcp");
        
        app.MapControllers();

        Console.WriteLine("[STARTUP] Phase 6: Starting Kestrel on configured URLs...");
        // Blocks until shutdown; the Phase 7 line prints only after the host has stopped.
        app.Run();
        Console.WriteLine("[STARTUP] Phase 7: App stopped.");
    }
}
