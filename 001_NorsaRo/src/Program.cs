using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.StaticFiles;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc.Razor;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Middleware;
using NorsaRo.Web.Models.Binders;
using NorsaRo.Web.Services;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // --- Desktop Mode: configurar ANTES de registrar serviços ---
        builder.AddDesktopConfiguration();
        builder.Services.AddDesktopEdition(builder.Configuration);

        // --- Edição Local: setar flag ---
        PremiumHelper.IsLocalEdition = string.Equals(
            builder.Configuration["Edition"], "Local", StringComparison.OrdinalIgnoreCase);
        // DataProtection keys: fixo via env var, persistido para o desktop ou em disco no container.
        var dpKeysBase64 = builder.Configuration["DataProtection:KeysBase64"]
            ?? Environment.GetEnvironmentVariable("DATAPROTECTION_KEYS_BASE64");

        var dpBuilder = builder.Services.AddDataProtection()
            .SetApplicationName("NorsaRo");

        if (!string.IsNullOrEmpty(dpKeysBase64))
        {
            Console.WriteLine("[DATAPROTECTION] Using fixed key from DATAPROTECTION_KEYS_BASE64 env var");
            var keysXml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(dpKeysBase64));
            dpBuilder.AddKeyManagementOptions(options =>
            {
                options.XmlRepository = new NorsaRo.API.Services.Security.InMemoryXmlRepository(keysXml);
            });
        }
        else if (DesktopEnvironment.IsDesktop(builder.Environment))
        {
            dpBuilder.PersistKeysForDesktop();
        }
        else
        {
            Console.WriteLine("[DATAPROTECTION] No fixed key found, using file system (keys may not survive container restarts)");
            // Keys written here exist only as long as this directory does. New keys invalidate
            // existing auth, session and antiforgery cookies.
            dpBuilder.PersistKeysToFileSystem(new DirectoryInfo("/home/app/.aspnet/DataProtection-Keys"));
        }

        // Increase Kestrel header limit to support large ASP.NET anti-forgery cookies (CFAT)
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            // 65536 bytes is 64 KB, the total across all request headers, cookies included.
            serverOptions.Limits.MaxRequestHeadersTotalSize = 65536; // Increased from 32768 (32KB) to 64KB
        });

        // --- Distributed cache & Session (required by CfatCookieDecompressionMiddleware) ---
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(options =>
        {
            // The session idles out after 30 minutes while the auth cookie lives for up to 30
            // days. A signed-in user can therefore arrive with no session data.
            options.IdleTimeout = TimeSpan.FromMinutes(30);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
        });

        // Trust reverse proxies (Caddy/nginx) to forward real client IP through
        // X-Forwarded-For, so clients can be identified individually
        // instead of seeing the proxy IP on all requests. Clear the default
        // KnownNetworks/KnownProxies lists so ForwardedHeaders accepts any source
        // (we control the backend which is only reachable through the proxy).
        builder.Services.Configure<ForwardedHeadersOptions>(options =>
        {
            // Only the client address and scheme are taken from the proxy. The Host header is left
            // as received.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            options.KnownIPNetworks.Clear();
            options.KnownProxies.Clear();
            // With a limit of 1, only the last X-Forwarded-For entry is applied. Any earlier
            // entries added by the client are not used.
            options.ForwardLimit = 1; // Caddy preserves req.remote_ip — single proxy.
        });

        // Add MVC only for Razor Views (remove API controllers)
        builder.Services.AddControllersWithViews(options =>
        {
            // Register the flexible decimal binder FIRST so it takes priority over
            // the framework's built-in decimal binder. This lets views send either
            // "15,42" or "15.42" and have both parsed as invariant decimals.
            options.ModelBinderProviders.Insert(0, new FlexibleDecimalModelBinderProvider());
            // As in the API: a non-nullable string parameter (tipoForca, tipo) is not implicitly required.
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        })
        .ConfigureApplicationPartManager(manager =>
        {
            // Remove API controllers from Web registration
            var apiAssembly = typeof(NorsaRo.API.Controllers.SubcategoriasController).Assembly;
            // The match is by assembly simple name. If that assembly is not among the parts,
            // nothing is removed and the removal is not logged.
            var controllerPart = manager.ApplicationParts.FirstOrDefault(p => p.Name == apiAssembly.GetName().Name);
            if (controllerPart != null)
            {
                manager.ApplicationParts.Remove(controllerPart);
                Console.WriteLine($"[WEB] Removed NorsaRo.API controllers from registration");
            }
        });

        // ── Versionamento: views em Views/<Dominio>/v2/<Acao>.cshtml ───────
        // Sem retrocompatibilidade: as antigas Views/<Dominio>/<Acao>.cshtml
        // foram movidas para Views/<Dominio>/v1/<Acao>.cshtml.
        builder.Services.Configure<RazorViewEngineOptions>(options =>
        {
            options.ViewLocationExpanders.Add(new UiV2ViewLocationExpander());
        });

        // ---------------- BEGIN AUTHENTICATION SERVICES ----------------
        var builderAuth = builder.Services.AddAuthentication("Cookies");
        builderAuth.AddCookie(options =>
        {
            options.LoginPath = "/Account/Login";
            options.LogoutPath = "/Account/Logout";
            // With sliding expiration, the cookie is reissued once more than half its lifetime has
            // passed. With 30 days, a request after day 15 starts a fresh 30-day window.
            options.ExpireTimeSpan = TimeSpan.FromDays(30);
            options.SlidingExpiration = true;
            // Retorna 401 em vez de redirecionar quando é chamada AJAX/API.
            options.Events.OnRedirectToLogin = ctx =>
            {
                // A request counts as AJAX if it has the XMLHttpRequest header, an Accept value
                // containing application/json, or a JSON body. Any one of these gets a bare 401
                // instead of an HTML login page that script code could not use.
                var isAjax = ctx.Request.Headers.XRequestedWith == "XMLHttpRequest"
                          || ctx.Request.Headers.Accept.Any(h => h != null && h.Contains("application/json"))
                          || (ctx.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase);

                if (isAjax)
                {
                    ctx.Response.StatusCode = 401;
                    return Task.CompletedTask;
                }

                // This repeats the default redirect for ordinary page requests, because assigning
                // the event replaces the built-in behaviour.
                ctx.Response.Redirect(ctx.RedirectUri);
                return Task.CompletedTask;
            };
        });


        var googleClientId = builder.Configuration["Authentication:Google:ClientId"];
        var googleClientSecret = builder.Configuration["Authentication:Google:ClientSecret"];

        // Explicitly attempt to read from Environment Variables if Configuration failed (common issue in Docker/K8s)
        if (string.IsNullOrEmpty(googleClientId))
        {
            googleClientId = Environment.GetEnvironmentVariable("Authentication__Google__ClientId");
        }
        
        // Add alternative checks for Docker/K8s common ENV names
        if (string.IsNullOrEmpty(googleClientId))
        {
            googleClientId = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_ID");
        }
        if (string.IsNullOrEmpty(googleClientId))
        {
            googleClientId = Environment.GetEnvironmentVariable("Authentication_Google_ClientId");
        }

        if (string.IsNullOrEmpty(googleClientSecret))
        {
            googleClientSecret = Environment.GetEnvironmentVariable("Authentication__Google__ClientSecret");
        }
        if (string.IsNullOrEmpty(googleClientSecret))
        {
            googleClientSecret = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_SECRET");
        }
        if (string.IsNullOrEmpty(googleClientSecret))
        {
            googleClientSecret = Environment.GetEnvironmentVariable("Authentication_Google_ClientSecret");
        }

        // DIAGNOSTIC: Print all environment variables containing "Google" or "Auth"
        try 
        {
            // Only variable names are listed. Any failure while enumerating them is ignored so
            // startup continues.
            var allEnv = System.Environment.GetEnvironmentVariables().Keys.Cast<string>();
            var relevantKeys = allEnv.Where(k => k.Contains("Google", StringComparison.OrdinalIgnoreCase) || k.Contains("Auth", StringComparison.OrdinalIgnoreCase)).ToList();
            Console.WriteLine($"[AUTH] DIAGNOSTIC: Found {relevantKeys.Count} keys potentially related to Auth:");
            foreach (var key in relevantKeys)
            {
                // Do not print values for secrets, just keys to confirm existence
                Console.WriteLine($"[AUTH] Key found: {key}");
            }
        }
        catch { }

        // Google is registered only when both values are present. Otherwise no "Google" scheme
        // exists, and challenging it fails at request time.
        if (!string.IsNullOrEmpty(googleClientId) && !string.IsNullOrEmpty(googleClientSecret))
        {
            Console.WriteLine($"[AUTH] Google Authentication ENABLED.");
            // At most the first 10 characters are printed, so a shorter id is printed whole.
            Console.WriteLine($"[AUTH] Client ID configured: {googleClientId.Substring(0, Math.Min(10, googleClientId.Length))}...");
            builderAuth.AddGoogle(options =>
            {
                options.ClientId = googleClientId;
                options.ClientSecret = googleClientSecret;
                options.CallbackPath = "/signin-google";
                // SaveTokens = false: id_token tem ~1500+ chars (assinatura RS256), e o cookie
                // de tokens é criado ANTES de OnCreatingTicket rodar. Se salvarmos tokens aqui,
                // o cookie principal fica >4KB e é dropado pelo browser.
                options.SaveTokens = false;
                options.CorrelationCookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
                // The Lax setting lets the correlation cookie come back on the top-level redirect
                // from Google to /signin-google. Without it, the state check fails.
                options.CorrelationCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;

                // Captura o id_token e armazena em sessão para permitir logout silencioso no Google
                options.Events.OnCreatingTicket = ctx =>
                {
                    // Setting the session here only works because UseSession runs earlier in the
                    // pipeline than UseAuthentication, which handles the callback. Moving
                    // UseSession after authentication would make this throw.
                    if (ctx.TokenResponse.Response.RootElement.TryGetProperty("id_token", out var idTokenEl))
                    {
                        var idToken = idTokenEl.GetString();
                        // A missing or empty id_token leaves the session untouched. Sign-in still
                        // completes without it.
                        if (!string.IsNullOrEmpty(idToken))
                        {
                            ctx.HttpContext.Session.SetString("google_id_token", idToken);
                            Console.WriteLine($"[AUTH] id_token stored in session (length: {idToken.Length})");
                        }
                    }

                    return Task.CompletedTask;
                };

                // DIAGNOSTIC: Log remote failures
                options.Events.OnRemoteFailure = ctx =>
                {
                    Console.WriteLine($"[AUTH] Remote Failure: {ctx.Failure?.Message}");
                    ctx.Response.Redirect("/Account/Login?error=" + Uri.EscapeDataString("Falha de autenticação externa. Tente novamente."));
                    // HandleResponse stops the handler from rethrowing the failure. The user lands
                    // on the login page with a message instead of an error page.
                    ctx.HandleResponse(); // Handle it manually
                    return Task.CompletedTask;
                };
            });
        }
        else
        {
            Console.WriteLine($"[AUTH] Google Authentication DISABLED. Missing ClientId or ClientSecret.");
            Console.WriteLine($"[AUTH] Debug - Env ClientId found: {!string.IsNullOrEmpty(googleClientId)}");
            Console.WriteLine($"[AUTH] Debug - Env Secret found: {!string.IsNullOrEmpty(googleClientSecret)}");
        }

        // ---------------- END AUTHENTICATION SERVICES ----------------

        builder.Services.Configure<RequestLocalizationOptions>(options =>
        {
            // Define the supported cultures
            var supportedCultures = new[] { new System.Globalization.CultureInfo("pt-BR") };
            options.DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("pt-BR");
            options.SupportedCultures = supportedCultures;
            options.SupportedUICultures = supportedCultures;
        });

        // [OpenTelemetry] Configuração de Telemetria e Tracing Distribuído
        bool enableOtel = builder.Configuration.GetValue<bool>("OpenTelemetry:Enabled", defaultValue: true);
        if (enableOtel)
        {
            builder.Services.AddOpenTelemetry()
                .ConfigureResource(resource => resource.AddService("NorsaRo.Web"))
                .WithTracing(tracing => tracing
                    .AddAspNetCoreInstrumentation()
                    .AddHttpClientInstrumentation() // Rastreia requisições feitas pelo frontend para a API
                    .AddConsoleExporter()
                    .AddOtlpExporter())
                .WithMetrics(metrics => metrics
                    .AddAspNetCoreInstrumentation()
                    .AddHttpClientInstrumentation()
                    .AddConsoleExporter()
                    .AddOtlpExporter());
                
        }

        // ---------------- BEGIN MODULAR MONOLITH CONFIGURATION ----------------
        
        // Obter a URL da API
        var apiUrl = builder.Configuration["ApiSettings:BaseUrl"] 
                     ?? builder.Configuration["ApiUrl"]
                     ?? "http://localhost:5001";      

        // Registrar o HttpClient que o frontend utilizará para fazer requisições http internas para a nova camada de API
        var apiClient = builder.Services.AddHttpClient("API", client =>
        {
            client.BaseAddress = new Uri(apiUrl);
            // The timeout covers the whole call, including the added message handler.
            client.Timeout = TimeSpan.FromMinutes(5); // Timeout para operações longas como DE-PARA
        });

        if (DesktopEnvironment.IsDesktop(builder.Environment))
        {
            // No desktop, injeta token JWT diretamente (auth bypassed)
            builder.Services.AddTransient<LocalTokenHandler>();
            apiClient.AddHttpMessageHandler<LocalTokenHandler>();
        }
        else
        {
            // Em produção/web, repassa o IP real do cliente para o servidor da API
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddTransient<ClientIpForwardingHandler>();
            apiClient.AddHttpMessageHandler<ClientIpForwardingHandler>();
        }

        builder.Services.AddSingleton<GoogleAnalyticsService>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<IInvestimentosService, InvestimentosService>();
        builder.Services.AddScoped<NorsaRo.API.Services.OfxImport.IOfxImportService, NorsaRo.API.Services.OfxImport.ApiOfxImportService>();
        // ---------------- END MODULAR MONOLITH CONFIGURATION ----------------

        var app = builder.Build();

        // 1. Process Forwarded Headers FIRST (X-Forwarded-For, X-Forwarded-Proto),
        //    gives downstream middlewares the real client IP and scheme instead of the proxy's.
        //    Skipped in local Desktop mode, where there is no upstream proxy.
        if (!DesktopEnvironment.IsDesktop(app.Environment))
        {
            // This must precede anything that reads the remote address or scheme, including HTTPS
            // redirection, so those see the client's values instead of the proxy's.
            app.UseForwardedHeaders();
        }

        // 2. Custom Error Handling
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseHsts();
        }

        if (!DesktopEnvironment.IsDesktop(app.Environment))
        {
            // This relies on the forwarded scheme. Without UseForwardedHeaders above, requests
            // that arrive from the proxy over HTTP would keep being redirected.
            app.UseHttpsRedirection();
        }

        // Serve /sw.js from the wwwroot root (required for PWA scope) — MUST come
        // before UseStaticFiles so this handler wins the route match and never
        // falls through to the static file serving.
        {
            // The service worker script is read and stamped once at startup, so later edits to
            // sw.js on disk are not served until restart. If the file is missing, /sw.js still
            // answers 200 with an empty body.
            var swPath      = Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "sw.js");
            // Cache busting: derivado da data de modificação do assembly NorsaRo.Web.dll.
            // Cada deploy gera um build_version único, forçando os clientes PWA a baixarem
            // o novo sw.js (via seu cabeçalho Cache-Control: no-cache abaixo).
            var asmLoc      = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is empty in single-file publishes. In that case, or when the file
            // is absent, the current time is used, which gives a new version on every restart.
            var buildUtc    = !string.IsNullOrEmpty(asmLoc) && System.IO.File.Exists(asmLoc)
                              ? System.IO.File.GetLastWriteTimeUtc(asmLoc)
                              : DateTime.UtcNow;
            // The version is the build time in Unix seconds, written in hex. For example,
            // 1700000000 seconds becomes "6553f100". sw.js must contain the literal
            // __BUILD_VERSION__ for this to have any effect.
            var buildVersion = new DateTimeOffset(buildUtc).ToUnixTimeSeconds().ToString("x");
            var rawSw       = System.IO.File.Exists(swPath) ? System.IO.File.ReadAllText(swPath) : "";
            var swContent   = rawSw.Replace("__BUILD_VERSION__", buildVersion);

            app.Use(async (context, next) =>
            {
                // PathString equality ignores case, so "/SW.JS" is answered here too. Only the
                // exact path matches, not sub-paths.
                if (context.Request.Path == "/sw.js")
                {
                    context.Response.ContentType = "application/javascript; charset=utf-8";
                    context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                    context.Response.Headers["Pragma"]    = "no-cache";
                    // The Service-Worker-Allowed header lets the worker claim the whole origin
                    // even if it is registered from a deeper path.
                    context.Response.Headers["Service-Worker-Allowed"] = "/";
                    await context.Response.WriteAsync(swContent);
                    return;
                }
                await next();
            });
        }

        // Serve index.html on desktop mode root (wwwroot folder)
        if (DesktopEnvironment.IsDesktop(app.Environment))
        {
            var defaultFilesOptions = new DefaultFilesOptions();
            defaultFilesOptions.DefaultFileNames.Clear();
            defaultFilesOptions.DefaultFileNames.Add("index.html");
            // UseDefaultFiles only rewrites "/" to "/index.html". It has to come before
            // UseStaticFiles, which does the actual serving.
            app.UseDefaultFiles(defaultFilesOptions);
        }

        // Rewrite /ajuda/{slug} -> /ajuda/{slug}.html so clean URLs without extension work.
        if (DesktopEnvironment.IsDesktop(app.Environment))
        {
            var wwwrootForAjuda = Path.Combine(app.Environment.WebRootPath ?? "wwwroot", "ajuda");
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value;
                // Paths with an extension or a trailing slash are skipped. "/ajuda/x.html" and
                // "/ajuda/" reach static files as they are.
                if (path != null &&
                    path.StartsWith("/ajuda/", StringComparison.OrdinalIgnoreCase) &&
                    !Path.HasExtension(path) &&
                    !path.EndsWith('/'))
                {
                    // The rest of the path after "/ajuda/" becomes a relative file name. Nested
                    // segments map to subfolders, so "/ajuda/contas/extrato" looks for
                    // ajuda/contas/extrato.html.
                    var id       = path["/ajuda/".Length..].Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves any ".." segments before the prefix check below. A path
                    // that climbs out of the ajuda folder is therefore left unrewritten.
                    var physical = Path.GetFullPath(Path.Combine(wwwrootForAjuda, id + ".html"));
                    if (physical.StartsWith(Path.GetFullPath(wwwrootForAjuda), StringComparison.OrdinalIgnoreCase)
                        && System.IO.File.Exists(physical))
                    {
                        // The path is rewritten only when the .html file really exists. Otherwise
                        // the request continues unchanged to routing. This must run before
                        // UseStaticFiles so the rewritten path is what gets served.
                        ctx.Request.Path = path + ".html";
                    }
                }
                await next();
            });
        }

        var fileExtensionContentTypeProvider = new FileExtensionContentTypeProvider();
        // Extensions unknown to the provider are not served by static files. This mapping lets
        // .apk downloads through with the Android package type.
        fileExtensionContentTypeProvider.Mappings[".apk"] = "application/vnd.android.package-archive";

        app.UseStaticFiles(new StaticFileOptions
        {
            ContentTypeProvider = fileExtensionContentTypeProvider
        });

        // Security Headers & CSP (with Google Auth allowances)
        app.Use(async (context, next) =>
        {
            context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
            context.Response.Headers.Append("X-Frame-Options", "SAMEORIGIN");
            context.Response.Headers.Append("Referrer-Policy", "strict-origin-when-cross-origin");
            context.Response.Headers.Append("Permissions-Policy", "camera=(), microphone=(), geolocation=(), payment=(), usb=()");
            context.Response.Headers.Append("Cross-Origin-Opener-Policy", "same-origin-allow-popups");
            context.Response.Headers.Append("Cross-Origin-Resource-Policy", "same-site");

            if (DesktopEnvironment.IsDesktop(app.Environment))
            {
                // This is read on every request. An empty value adds nothing to connect-src beyond
                // 'self'.
                var baseUrl = app.Configuration["ApiSettings:BaseUrl"] ?? "";
                context.Response.Headers.Append("Content-Security-Policy", $"default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval'; style-src 'self' 'unsafe-inline'; font-src 'self' data:; img-src 'self' data: blob:; frame-src 'self'; form-action 'self'; frame-ancestors 'self'; base-uri 'self'; object-src 'none'; connect-src 'self' {baseUrl};");
            }
            else if (app.Environment.IsProduction())
            {
                context.Response.Headers.Append("Content-Security-Policy", "default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval' https://cdn.jsdelivr.net https://code.jquery.com https://cdnjs.cloudflare.com https://www.googletagmanager.com https://www.google-analytics.com https://www.gstatic.com https://appleid.cdn-apple.com https://cdn.pluggy.ai https://googleads.g.doubleclick.net https://www.googleadservices.com https://www.google.com; style-src 'self' 'unsafe-inline' https://cdn.jsdelivr.net https://fonts.googleapis.com https://cdnjs.cloudflare.com; font-src 'self' https://cdn.jsdelivr.net https://fonts.gstatic.com https://fonts.googleapis.com https://cdnjs.cloudflare.com; img-src 'self' data: https: blob:; frame-src 'self' https://connect.pluggy.ai https://googleads.g.doubleclick.net https://td.doubleclick.net; form-action 'self' https://appleid.apple.com https://accounts.google.com https://finance-app.example https://www.finance-app.example https://*.finance-app.example https://www.mercadopago.com.br https://www.mercadopago.com https://sandbox.mercadopago.com.br; connect-src 'self' https://api.finance-app.example https://*.finance-app.example https://api.pluggy.ai https://cdn.pluggy.ai https://cdn.jsdelivr.net https://cdnjs.cloudflare.com https://www.google-analytics.com https://analytics.google.com https://www.googletagmanager.com https://www.gstatic.com https://firebaseinstallations.googleapis.com https://fcm.googleapis.com https://fcmregistrations.googleapis.com https://appleid.apple.com https://api.mercadopago.com https://googleads.g.doubleclick.net https://www.googleadservices.com https://www.google.com;");
            }
            else
            {
                context.Response.Headers.Append("Content-Security-Policy", "default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval' https://cdn.jsdelivr.net https://code.jquery.com https://cdnjs.cloudflare.com https://www.googletagmanager.com https://www.google-analytics.com https://www.gstatic.com https://appleid.cdn-apple.com https://cdn.pluggy.ai https://googleads.g.doubleclick.net https://www.googleadservices.com https://www.google.com; style-src 'self' 'unsafe-inline' https://cdn.jsdelivr.net https://fonts.googleapis.com https://cdnjs.cloudflare.com; font-src 'self' https://cdn.jsdelivr.net https://fonts.gstatic.com https://fonts.googleapis.com https://cdnjs.cloudflare.com; img-src 'self' data: https: blob:; frame-src 'self' https://connect.pluggy.ai https://googleads.g.doubleclick.net https://td.doubleclick.net; form-action *; connect-src 'self' http://localhost:5001 http://10.10.0.165:5001 https://api.finance-app.example https://*.finance-app.example http://*.finance-app.example https://api-hom.finance-app.example http://api-hom.finance-app.example https://api.pluggy.ai https://cdn.pluggy.ai https://cdn.jsdelivr.net https://cdnjs.cloudflare.com https://www.google-analytics.com https://analytics.google.com https://www.googletagmanager.com https://www.gstatic.com https://firebaseinstallations.googleapis.com https://fcm.googleapis.com https://fcmregistrations.googleapis.com http://gc.kis.v2.scr.kaspersky-labs.com ws://gc.kis.v2.scr.kaspersky-labs.com https://appleid.apple.com https://googleads.g.doubleclick.net https://www.googleadservices.com https://www.google.com;");
            }
            await next();
        });

        app.UseRequestLocalization();
        app.UseRouting();
        // Session has to be available before authentication, because the Google callback writes to
        // it.
        app.UseSession();



        // Google Auth Debug Logging — loga todos os hits em /signin-google para diagnóstico
        app.Use(async (context, next) =>
        {
            // StartsWithSegments matches /signin-google and anything below it, but not
            // /signin-googlex.
            if (context.Request.Path.StartsWithSegments("/signin-google"))
            {
                Console.WriteLine($"[GOOGLE-CALLBACK] === Processing callback ===");
                Console.WriteLine($"[GOOGLE-CALLBACK] Scheme: {context.Request.Scheme}, Host: {context.Request.Host}");
                Console.WriteLine($"[GOOGLE-CALLBACK] Query length: {context.Request.QueryString.Value?.Length ?? 0} chars");
                Console.WriteLine($"[GOOGLE-CALLBACK] Cookies: {context.Request.Cookies.Count}");
                foreach (var c in context.Request.Cookies)
                {
                    Console.WriteLine($"[GOOGLE-CALLBACK] Cookie: {c.Key} (length: {c.Value.Length})");
                }

                try
                {
                    await next();
                    Console.WriteLine($"[GOOGLE-CALLBACK] Completed OK. Status: {context.Response.StatusCode}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GOOGLE-CALLBACK] !!! EXCEPTION: {ex.GetType().FullName}: {ex.Message}");
                    Console.WriteLine($"[GOOGLE-CALLBACK] Stack: {ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        Console.WriteLine($"[GOOGLE-CALLBACK] Inner: {ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
                    }
                    // A redirect is possible only if nothing has been written yet. In both cases
                    // the exception is not rethrown.
                    if (!context.Response.HasStarted)
                    {
                        context.Response.Redirect("/Account/Login?error=" + Uri.EscapeDataString("Erro no callback do Google: " + ex.Message));
                    }
                }
            }
            else
            {
                await next();
            }
        });

        // This runs before UseAuthentication, so HttpContext.User is not yet filled from the auth
        // cookie.
        app.UseMiddleware<AdminIpAllowlistMiddleware>();
        app.UseAuthentication();
        
        // Lazy-load da sessão de UsuarioPerfil — popula Session["UsuarioPerfil"]
        // se o cliente já tem cookie de auth mas a sessão expirou/foi descartada
        // (ex: container reiniciado, JS manipulando sessionStorage). Evita o
        // falso "usuário não autenticado" no /Home/Index.
        app.UseMiddleware<PerfilDaSessaoMiddleware>();

        // Gating de vínculo obrigatório ao comércio: força onboarding quando user não tem ID_COMERCIO.
        app.UseMiddleware<VinculoObrigatorioMiddleware>();

        app.UseAuthorization();
        // MUST be placed AFTER UseAuthorization so it only intercepts authenticated
        // users.  If placed before, it redirects unauthenticated users (who would
        // otherwise see the login/register page) straight to /obrigado.
        app.UseMiddleware<TermosAceiteMiddleware>();

        app.MapStaticAssets();

        app.MapGet("/api/health", () => Microsoft.AspNetCore.Http.Results.Ok(new { status = "healthy", timestamp = DateTimeOffset.UtcNow }));

        // WithStaticAssets gives views the fingerprinted asset URLs that MapStaticAssets serves.
        app.MapControllerRoute(
                name: "default",
                pattern: "{controller=Home}/{action=Index}/{id?}")
            .WithStaticAssets();

        app.Run();
    }
}
