using NorsaRo.Licensing;

namespace NorsaRo.Desktop;

/// <summary>
/// Porta de entrada da casca: decide, antes de qualquer janela de trabalho ou host, se esta
/// build pode rodar. Licenca gravada em license.dat (a mesma que a API local grava e le) e
/// conferida contra a chave publica; sem licenca, vale o trial de 30 dias desta maquina.
/// </summary>
public static class LicenseGate
{
    public sealed class Resultado
    {
        public bool PodeRodar { get; init; }
        public LicenseVerdict Verdict { get; init; }
        public int TrialDaysLeft { get; init; }

        /// <summary>Teto das atualizacoes de uma licenca assinada; null sem licenca conferida.</summary>
        public DateTime? UpdatesUntil { get; init; }

        /// <summary>Major do canal de atualizacao: o da licenca conferida, senao o da build.</summary>
        public int Major { get; init; }
    }

    public static Resultado Avaliar(string dataDir, DateTime buildUtc)
    {
        var caminho = Path.Combine(dataDir, "license.dat");
        var texto = File.Exists(caminho) ? File.ReadAllText(caminho).Trim() : null;

        // Sem licenca (arquivo ausente ou em branco) vale o trial; uma licenca presente e julgada
        // so pelo validador, nunca pelo trial.
        var status = string.IsNullOrWhiteSpace(texto)
            ? new TrialMarker(dataDir, MachineSeed.Compute()).Status()
            : new DesktopLicenseValidator(DesktopLicenseKeys.PublicKey(dataDir), buildUtc, BuildStamp.Major).Validate(texto);

        // Only a licence whose signature was checked gives the update ceiling and major; a
        // BadSignature payload is not trusted for either.
        var conferida = status.Verdict is LicenseVerdict.Ok or LicenseVerdict.WrongMajor
            or LicenseVerdict.BuildNewerThanEntitlement ? status.License : null;

        return new Resultado
        {
            PodeRodar = status.CanRun,
            Verdict = status.Verdict,
            TrialDaysLeft = status.TrialDaysLeft,
            UpdatesUntil = conferida?.UpdatesUntil,
            Major = conferida?.Major ?? BuildStamp.Major,
        };
    }

    /// <summary>
    /// Pagina da janela de bloqueio. O unico botao pede a casca para instalar a ultima versao
    /// que a licenca cobre.
    /// </summary>
    public static string PaginaDeBloqueio(Resultado r)
    {
        var (titulo, explicacao) = r.Verdict switch
        {
            LicenseVerdict.TrialExpired => ("A avaliação terminou",
                "Seus dados continuam aqui, intactos. Para voltar a usar, ative uma licença."),
            LicenseVerdict.BuildNewerThanEntitlement => ("Esta versão é mais nova que a sua janela de atualizações",
                $"Sua licença cobre as versões lançadas até {r.UpdatesUntil:dd/MM/yyyy}. Instale a última versão elegível, ou renove as atualizações para usar esta."),
            LicenseVerdict.WrongMajor => ("Esta licença é de outra versão do MoneyGenie",
                $"Sua licença é da versão {r.Major}. Instale a última versão elegível para ela."),
            _ => ("Não consegui validar a licença",
                "A licença gravada neste computador não confere. Verifique a chave ou ative novamente."),
        };

        return $$"""
        <!doctype html>
        <html lang="pt-br"><head><meta charset="utf-8">
        <title>MoneyGenie</title>
        <style>
          :root { color-scheme: dark; }
          html, body { height:100%; margin:0; }
          body { font-family: "Segoe UI", system-ui, sans-serif; background:#0f172a; color:#e2e8f0;
                 display:flex; align-items:center; justify-content:center; }
          .caixa { max-width:560px; padding:32px; }
          h1 { font-size:1.3rem; margin:0 0 14px; }
          p { line-height:1.6; color:#94a3b8; font-size:.92rem; }
          button { margin-top:18px; padding:10px 18px; border:0; border-radius:6px; background:#0ea5e9;
                   color:#0f172a; font-weight:600; font-size:.92rem; cursor:pointer; }
        </style></head>
        <body>
          <div class="caixa">
            <h1>{{titulo}}</h1>
            <p>{{explicacao}}</p>
            <button id="atualizar">Instalar a última versão elegível</button>
          </div>
        <script>
          document.getElementById('atualizar').onclick = function () {
            if (window.external && window.external.sendMessage) window.external.sendMessage('atualizar-para-elegivel');
            else if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('atualizar-para-elegivel');
          };
        </script>
        </body></html>
        """;
    }
}
