/*
 * Produces the startup page as one self-contained HTML string whose script polls the local servers
 * and hands off to the web UI. Each cycle probes the web port first and navigates there as soon as
 * it answers. Otherwise it probes the API port, and the API result only chooses which status text
 * to show. It then waits 350 ms and repeats. After 6 s of waiting, a hint line appears. Once the
 * elapsed time passes the limit, the loading block is swapped for the error block. Failures are
 * sent to the host as messages prefixed with "splash:".
 */
namespace NorsaRo.Desktop;

/// <summary>
/// A página que aparece ENQUANTO o Kestrel está subindo.
/// <para>
/// Ela sonda as portas do web e da API e navega para o web assim que ele responde; passado o
/// limite, mostra o bloco de erro.
/// </para>
/// </summary>
internal static class SplashPage
{
    /// <param name="corpoDeErro">Conteúdo do bloco de erro, mostrado quando o limite de espera passa.</param>
    public static string Html(int apiPort, int webPort, int timeoutSegundos, string corpoDeErro)
    {
        // The $$$ raw string makes only triple-brace holes interpolate, so single and double
        // braces in the CSS and JavaScript stay literal. corpoDeErro is inserted verbatim inside
        // the error div, so it must already be HTML. The ports and timeoutSegundos become
        // JavaScript numbers, and LIMITE is in milliseconds: timeoutSegundos 60 gives 60000. The
        // limit is checked only at the start of each cycle. Each probe can take up to 3 s, so a
        // cycle that starts just under the limit can run about 6.35 s longer: two probes plus the
        // 350 ms pause.
        return $$$"""
        <!doctype html>
        <html lang="pt-br"><head><meta charset="utf-8">
        <title>MoneyGenie</title>
        <style>
          :root { color-scheme: dark; }
          html, body { height:100%; margin:0; }
          body { font-family: "Segoe UI", system-ui, sans-serif; background:#0f172a; color:#e2e8f0;
                 display:flex; align-items:center; justify-content:center; }
          .caixa { text-align:center; max-width:520px; padding:32px; }
          .marca { font-size:1.55rem; font-weight:700; letter-spacing:-.02em; margin:0 0 6px; }
          .sub { font-size:.86rem; color:#7f8ea3; margin:0 0 30px; }
          .barra { height:4px; background:#1e293b; border-radius:99px; overflow:hidden; margin:0 auto 16px;
                   width:240px; }
          .barra > i { display:block; height:100%; width:35%; border-radius:99px;
                       background:linear-gradient(90deg,#0ea5e9,#22d3ee);
                       animation: desliza 1.15s ease-in-out infinite; }
          @keyframes desliza { 0% { margin-left:-35%; } 100% { margin-left:100%; } }
          .passo { font-size:.92rem; color:#cbd5e1; min-height:1.4em; }
          .dica { font-size:.76rem; color:#64748b; margin-top:22px; }
          #erro { display:none; text-align:left; }
          #erro h1 { font-size:1.2rem; margin:0 0 12px; }
          #erro p { line-height:1.6; color:#94a3b8; font-size:.9rem; }
          #erro code { background:#1e293b; padding:2px 6px; border-radius:4px; font-size:.82rem;
                       word-break:break-all; }
        </style></head>
        <body>
          <div class="caixa">
            <div id="abrindo">
              <p class="marca">MoneyGenie</p>
              <p class="sub">Suas finanças, na sua máquina.</p>
              <div class="barra"><i></i></div>
              <div class="passo" id="passo">iniciando o aplicativo…</div>
              <div class="dica" id="dica"></div>
            </div>
            <div id="erro">{{{corpoDeErro}}}</div>
          </div>

        <script>
        (function () {
          var API = {{{apiPort}}}, WEB = {{{webPort}}}, LIMITE = {{{timeoutSegundos}}} * 1000;
          var inicio = Date.now();
          var passo = document.getElementById('passo');
          var dica  = document.getElementById('dica');

          // Manda diagnostico para a CASCA, que o imprime no stdout. Sem isto, quando a sonda falha o
          // usuario ve "os componentes internos nao responderam" e ninguem descobre por que -- foi
          // exatamente o que aconteceu por dois dias, em duas plataformas, por DOIS motivos diferentes.
          function diag(msg) {
            try {
              if (window.external && window.external.sendMessage) window.external.sendMessage('splash:' + msg);
              else if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('splash:' + msg);
            } catch (e) { }
          }

          // ── A SONDA USA <img>, E NAO `fetch` ────────────────────────────────────────────────────
          // Esta pagina e carregada por `LoadRawString`, ou seja tem ORIGEM OPACA -- e `fetch` a partir
          // de origem opaca falhava nos DOIS motores, deixando o app na tela de "os componentes
          // internos nao responderam" com os dois Kestrel de pe e respondendo o tempo inteiro.
          //
          // O que foi MEDIDO, em cada plataforma:
          //   • macOS (WKWebView): o `fetch` chegava ao servidor -- 112 requisicoes servidas em 60 s,
          //     todas com 302, porque a sonda batia em `/`. A promessa rejeitava em cada uma: no-cors
          //     nao aceita redirect. Com <img> em /favicon.ico, `/` caiu de 112 para 1.
          //   • Windows (WebView2): a sonda com `fetch` reprovava (relato do usuario), e com <img> a
          //     pagina reporta `web respondeu, navegando`. NAO foi possivel medir o lado servidor:
          //     `CreateNoWindow=true` desconecta o stdout dos filhos, entao nao ha log de requisicao
          //     no Windows. A causa exata do fracasso do `fetch` ali NAO esta comprovada.
          //
          // Carregamento de <img> escapa dos dois problemas conhecidos: e permitido de origem opaca e
          // segue redirect sem reclamar. E o que se quer saber continua sendo um bit -- "a porta
          // atende?". Trocar `fetch` por <img> remove a dependencia de politica de CORS e de redirect,
          // que e onde os motores divergem.
          //
          // `/favicon.ico` porque precisa ser uma IMAGEM de verdade para o `onload` disparar, e porque
          // e estatico (200, sem redirect, sem autenticacao).
          function responde(porta) {
            return new Promise(function (resolve) {
              var img = new Image();
              var pronto = false;
              function fim(ok, motivo) {
                if (pronto) return;
                pronto = true;
                if (!ok) diag('porta ' + porta + ' nao respondeu (' + motivo + ')');
                resolve(ok);
              }
              img.onload = function () { fim(true, 'ok'); };
              img.onerror = function () { fim(false, 'onerror'); };
              // Timeout proprio: `onerror` pode nunca disparar se a conexao ficar pendurada.
              setTimeout(function () { fim(false, 'timeout de 3s'); }, 3000);
              img.src = 'http://127.0.0.1:' + porta + '/favicon.ico?t=' + Date.now();
            });
          }

          function mostrarFalha() {
            diag('DESISTIU depois de ' + Math.round((Date.now() - inicio) / 1000) + 's — '
                 + 'web=' + WEB + ' api=' + API);
            document.getElementById('abrindo').style.display = 'none';
            document.getElementById('erro').style.display = 'block';
          }

          function ciclo() {
            if (Date.now() - inicio > LIMITE) { mostrarFalha(); return; }

            // Ordem deliberada: pergunta pelo WEB primeiro. Se ele responde, nao ha por que esperar
            // mais nada -- e a tela que o usuario quer ver.
            responde(WEB).then(function (webOk) {
              if (webOk) {
                passo.textContent = 'pronto';
                diag('web respondeu, navegando');
                location.href = 'http://127.0.0.1:' + WEB + '/';
                return;
              }
              responde(API).then(function (apiOk) {
                // Os textos sao ESTADO observado, nao etapas cronometradas: "abrindo os seus dados" so
                // aparece quando a API de fato respondeu.
                passo.textContent = apiOk ? 'abrindo os seus dados…'
                                          : 'preparando o seu banco de dados…';
                if (Date.now() - inicio > 6000)
                  dica.textContent = 'Na primeira vez isso pode levar alguns segundos: o antivírus '
                                   + 'verifica o programa antes de deixá-lo abrir.';
                setTimeout(ciclo, 350);
              });
            });
          }

          ciclo();
        })();
        </script>
        </body></html>
        """;
    }
}
