#pragma warning disable 1591
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using NorsaRo.Web;
using NorsaRo.Web.Models;
using NorsaRo.Web.Models.ViewModels;
using NorsaRo.API.Services.Desktop;

namespace AspNetCoreGeneratedDocument
{
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Movimentacoes/_ArcadeConsole.cshtml")]
    internal sealed class Views_Movimentacoes__ArcadeConsole : RazorPage<ArcadeViewModel>
    {
        public override async Task ExecuteAsync()
        {
    var arcCatsMin = Model.Categorias.Select(c => new { id = c.CategoriaId, nome = c.CategoriaDes, tipo = (c.CategoriaTipo ?? "").Trim().ToUpper() }).ToList();
    var arcSubsMin = Model.Subcategorias.Select(s => new { id = s.SubcategoriaId, catId = s.CategoriaId, nome = s.SubcategoriaDes }).ToList();
    var arcContasMin = Model.Contas.Select(c => new {
        id = c.ContaId,
        nome = c.ContaDes,
        tipo = (c.ContaTipo ?? "").Trim().ToUpper(),
        logo = c.LogoUrl,          // Logotipo do catálogo (NULL quando não tem)
        banco = c.BancoNome,
        shared = c.IsShared,
        ownerId = c.OwnerUsuarioId,
        ownerNome = c.OwnerNome,
        final4 = c.ContaCartaoFinalnum
    }).ToList();

WriteLiteral(@"
<style>
  /* Tudo escopado em #arcadeWrap pra não vazar pro resto da aplicação */
  #arcadeWrap {
    --arc-bg: #0d0f1a;
    --arc-card: #1c2140;
    --arc-card-hi: #252b52;
    --arc-text: #eef0ff;
    --arc-muted: #8d93b8;
    /* cores harmonizadas com a paleta Novo Visual (V2): rose / emerald / índigo / âmbar */
    --arc-despesa: #f43f5e;
    --arc-despesa-soft: rgba(244,63,94,.16);
    --arc-receita: #10b981;
    --arc-receita-soft: rgba(16,185,129,.16);
    --arc-transfer: #6366f1;
    --arc-transfer-soft: rgba(99,102,241,.16);
    --arc-gold: #f59e0b;
    --arc-accent: var(--arc-despesa);
    --arc-accent-soft: var(--arc-despesa-soft);
    max-width: 470px;
    margin: 0 auto;
    font-family: 'Segoe UI', system-ui, -apple-system, sans-serif;
    user-select: none;
  }
  #arcadeWrap * { box-sizing: border-box; -webkit-tap-highlight-color: transparent; }

  #arcadeApp {
    background: radial-gradient(700px 500px at 50% -10%, #1b2150 0%, var(--arc-bg) 60%);
    border: 1px s");
WriteLiteral(@"olid rgba(255,255,255,.08);
    border-radius: 24px;
    box-shadow: 0 18px 50px rgba(13,15,26,.45);
    color: var(--arc-text);
    display: flex;
    flex-direction: column;
    height: calc(100dvh - 170px);
    min-height: 620px;
    max-height: 860px;
    padding: 14px 16px;
    position: relative;
    overflow: hidden;
  }

  #arcadeApp .topbar { display: flex; align-items: center; gap: 8px; }
  #arcadeApp .arc-title { flex: 1; font-size: 12px; font-weight: 800; letter-spacing: 2px; color: var(--arc-muted); }
  #arcadeApp .icon-btn { background: var(--arc-card); border: 1px solid rgba(255,255,255,.07); color: var(--arc-muted); border-radius: 999px; width: 34px; height: 34px; font-size: 15px; cursor: pointer; flex-shrink: 0; }

  #arcadeApp .modes { display: flex; gap: 8px; margin-top: 12px; }
  #arcadeApp .mode {
    flex: 1; text-align: center; cursor: pointer;
    padding: 9px 0 7px; border-radius: 14px;
    background: var(--arc-card);
    border: 2px solid transparent;
    fon");
WriteLiteral(@"t-weight: 800; font-size: 12px; letter-spacing: .4px;
    color: var(--arc-muted);
    transition: transform .12s, border-color .2s, color .2s, background .2s;
  }
  #arcadeApp .mode .ico { display: block; font-size: 19px; margin-bottom: 2px; }
  #arcadeApp .mode:active { transform: scale(.95); }
  #arcadeApp .mode.sel-despesa  { border-color: var(--arc-despesa);  color: var(--arc-despesa);  background: var(--arc-despesa-soft); }
  #arcadeApp .mode.sel-receita  { border-color: var(--arc-receita);  color: var(--arc-receita);  background: var(--arc-receita-soft); }
  #arcadeApp .mode.sel-transfer { border-color: var(--arc-transfer); color: var(--arc-transfer); background: var(--arc-transfer-soft); }

  #arcadeApp #stage { flex: 1; display: flex; flex-direction: column; min-height: 0; margin-top: 8px; position: relative; }
  #arcadeApp .step { position: absolute; inset: 0; display: none; flex-direction: column; animation: arcStepIn .28s cubic-bezier(.22,1.2,.36,1); }
  #arcadeApp .step.on { display: ");
WriteLiteral(@"flex; }
  @keyframes arcStepIn { from { opacity: 0; transform: translateX(36px); } to { opacity: 1; transform: none; } }

  #arcadeApp .step-title { text-align: center; font-size: 13px; font-weight: 800; letter-spacing: 2px; color: var(--arc-muted); margin: 4px 0 2px; }
  #arcadeApp .step-title b { color: var(--arc-accent); }

  #arcadeApp .dots { display: flex; justify-content: center; gap: 7px; margin-top: 6px; }
  #arcadeApp .dots i { width: 8px; height: 8px; border-radius: 50%; background: var(--arc-card-hi); transition: all .25s; }
  #arcadeApp .dots i.on { background: var(--arc-accent); width: 22px; border-radius: 999px; box-shadow: 0 0 10px var(--arc-accent); }

  #arcadeApp .amount {
    text-align: center; margin: 6px 0 0;
    font-size: 50px; font-weight: 900; letter-spacing: -1px;
    color: var(--arc-accent);
    text-shadow: 0 0 26px var(--arc-accent-soft), 0 0 60px var(--arc-accent-soft);
    line-height: 1.1;
  }
  #arcadeApp .amount.bump { animation: arcBump .18s cubic-bezier(.22,2.2,.36");
WriteLiteral(@",1); }
  @keyframes arcBump { 50% { transform: scale(1.09); } }
  #arcadeApp .amount small { font-size: 22px; font-weight: 700; vertical-align: 14px; margin-right: 4px; opacity: .8; }

  #arcadeApp .opts { display: flex; justify-content: center; gap: 8px; margin: 8px 0 0; flex-wrap: wrap; }
  #arcadeApp .toggle {
    display: flex; background: var(--arc-card); border-radius: 999px; border: 1px solid rgba(255,255,255,.08);
    overflow: hidden; font-size: 12px; font-weight: 800;
  }
  #arcadeApp .toggle span { padding: 7px 13px; cursor: pointer; color: var(--arc-muted); transition: background .15s, color .15s; }
  #arcadeApp .toggle span.on { background: var(--arc-accent-soft); color: var(--arc-accent); }

  #arcadeApp .keypad {
    flex: 1; display: grid; min-height: 0;
    grid-template-columns: repeat(3, 1fr);
    /* minmax(0,1fr): linhas ENCOLHEM junto com a altura disponível — sem
       transbordar por cima do botão CONTINUAR em telas baixas */
    grid-template-rows: repeat(4, minmax(0, 1fr));
 ");
WriteLiteral(@"   gap: 9px; margin-top: 8px;
    overflow: hidden;
  }
  #arcadeApp .key {
    border: none; cursor: pointer;
    background: var(--arc-card);
    border: 1px solid rgba(255,255,255,.06);
    border-radius: 18px;
    color: var(--arc-text);
    font-size: 25px; font-weight: 800;
    font-family: inherit;
    box-shadow: 0 4px 0 rgba(0,0,0,.35);
    transition: transform .07s, background .15s;
    min-height: 0; padding: 0;
    display: flex; align-items: center; justify-content: center;
  }
  #arcadeApp .key:active { transform: translateY(3px); box-shadow: 0 1px 0 rgba(0,0,0,.35); background: var(--arc-card-hi); }
  #arcadeApp .key.fn { color: var(--arc-muted); font-size: 21px; }

  #arcadeApp .go {
    margin-top: 12px; border: none; cursor: pointer;
    background: linear-gradient(135deg, var(--arc-accent), color-mix(in srgb, var(--arc-accent) 55%, #fff 12%));
    color: #fff; font-family: inherit;
    font-size: 17px; font-weight: 900; letter-spacing: 1px;
    padding: 15px; border");
WriteLiteral(@"-radius: 18px;
    box-shadow: 0 6px 0 color-mix(in srgb, var(--arc-accent) 50%, #000 50%), 0 0 26px var(--arc-accent-soft);
    transition: transform .08s, opacity .2s;
  }
  #arcadeApp .go:active { transform: translateY(4px); box-shadow: 0 2px 0 color-mix(in srgb, var(--arc-accent) 50%, #000 50%); }
  #arcadeApp .go:disabled { opacity: .35; pointer-events: none; }

  #arcadeApp .grid {
    flex: 1; overflow-y: auto; min-height: 0;
    display: grid; grid-template-columns: repeat(3, 1fr);
    gap: 10px; margin-top: 10px; padding-bottom: 8px;
    align-content: start;
  }
  #arcadeApp .cat {
    cursor: pointer;
    background: var(--arc-card);
    border: 2px solid rgba(255,255,255,.06);
    border-radius: 18px;
    padding: 13px 6px 11px;
    text-align: center;
    transition: transform .1s, border-color .15s, background .15s;
    animation: arcPopIn .3s backwards;
    animation-delay: calc(var(--i) * .025s);
  }
  ");
WriteLiteral(@"@keyframes arcPopIn { from { opacity: 0; transform: scale(.7); } to { opacity: 1; transform: scale(1); } }
  #arcadeApp .cat:active { transform: scale(.92); }
  #arcadeApp .cat .em { font-size: 32px; display: block; margin-bottom: 5px; filter: drop-shadow(0 3px 6px rgba(0,0,0,.4)); }
  #arcadeApp .cat .nm { font-size: 11.5px; font-weight: 700; color: var(--arc-muted); word-break: break-word; }
  #arcadeApp .cat.picked { border-color: var(--arc-accent); background: var(--arc-accent-soft); }
  #arcadeApp .cat.picked .nm { color: var(--arc-accent); }
  #arcadeApp .cat.skip .em { font-size: 26px; line-height: 38px; }

  #arcadeApp .accounts { flex: 1; overflow-y: auto; display: flex; flex-direction: column; gap: 9px; margin-top: 10px; padding-bottom: 8px; }
  #arcadeApp .acc {
    display: flex; align-items: center; gap: 13px;
    cursor: pointer;
    background: var(--arc-card);
    border: 2px solid rgba(255,255,255,.06);
    border-radius: 18px;
    padding: 12px 15px;
    transition: transform");
WriteLiteral(@" .1s, border-color .15s, background .15s;
    animation: arcPopIn .3s backwards;
    animation-delay: calc(var(--i) * .04s);
    flex-shrink: 0;
  }
  #arcadeApp .acc:active { transform: scale(.97); }
  #arcadeApp .acc.picked { border-color: var(--arc-accent); background: var(--arc-accent-soft); }
  #arcadeApp .acc .logo {
    width: 42px; height: 42px; border-radius: 12px;
    display: flex; align-items: center; justify-content: center;
    font-size: 18px; font-weight: 900; color: #fff;
    flex-shrink: 0; overflow: hidden; background: var(--arc-card-hi);
  }
  #arcadeApp .acc .logo img { width: 100%; height: 100%; object-fit: contain; }
  #arcadeApp .acc .nm { font-weight: 800; font-size: 14.5px; }
  #arcadeApp .acc .tp { font-size: 11.5px; color: var(--arc-muted); font-weight: 600; }
  #arcadeApp .acc .last { margin-left: auto; font-size: 9.5px; font-weight: 800; letter-spacing: 1px; color: var(--arc-gold); background: rgba(255,194,77,.12); padding: 4px 8px; border-radius: 999px; flex-shri");
WriteLiteral(@"nk: 0; }

  #arcadeApp .back {
    align-self: center; margin-top: 8px;
    background: none; border: none; cursor: pointer; font-family: inherit;
    color: var(--arc-muted); font-size: 13px; font-weight: 700; padding: 7px 18px;
  }

  #arcadeApp .summary {
    display: flex; align-items: center; justify-content: center; gap: 6px;
    margin-top: 7px; font-size: 13px; font-weight: 700; color: var(--arc-muted);
    min-height: 22px; flex-wrap: wrap;
  }
  #arcadeApp .summary .chip { background: var(--arc-card); padding: 4px 10px; border-radius: 999px; border: 1px solid rgba(255,255,255,.08); color: var(--arc-text); font-size: 12.5px; }
  #arcadeApp .summary .chip.val { color: var(--arc-accent); font-weight: 900; }

  #arcadeApp .desc-row { margin-top: 8px; }
  #arcadeApp .desc-row input {
    width: 100%; background: var(--arc-card); border: 1px solid rgba(255,255,255,.1);
    border-radius: 12px; padding: 10px 14px; color: var(--arc-text);
    font-family: inherit; font-size: 14px; font-w");
WriteLiteral(@"eight: 600; outline: none;
  }
  #arcadeApp .desc-row input::placeholder { color: var(--arc-muted); font-weight: 500; }
  #arcadeApp .desc-row input:focus { border-color: var(--arc-accent); box-shadow: none; }

  #arcadeApp #reward, #arcadeApp #errbox, #arcadeApp #dupbox {
    position: absolute; inset: 0; z-index: 30;
    display: none; flex-direction: column; align-items: center; justify-content: center;
    background: rgba(10,12,24,.85); backdrop-filter: blur(8px);
    border-radius: 20px; text-align: center; padding: 24px;
  }
  #arcadeApp #reward.on, #arcadeApp #errbox.on, #arcadeApp #dupbox.on { display: flex; animation: arcFadeIn .2s; }
  ");
WriteLiteral(@"@keyframes arcFadeIn { from { opacity: 0; } }
  #arcadeApp .ov-big { font-size: 68px; animation: arcTrophy .7s cubic-bezier(.22,2,.36,1); }
  ");
WriteLiteral(@"@keyframes arcTrophy { 0% { transform: scale(0) rotate(-30deg); } 70% { transform: scale(1.15) rotate(6deg); } 100% { transform: scale(1) rotate(0); } }
  #arcadeApp .ov-title { font-size: 24px; font-weight: 900; margin-top: 6px; }
  #arcadeApp .ov-detail { color: var(--arc-muted); font-weight: 700; margin-top: 6px; font-size: 14px; }
  #arcadeApp .ov-btn {
    margin-top: 22px; border: none; cursor: pointer; font-family: inherit;
    background: var(--arc-card-hi); color: var(--arc-text);
    font-size: 14px; font-weight: 800; padding: 12px 26px; border-radius: 14px;
    border: 1px solid rgba(255,255,255,.12);
  }
  #arcadeApp .ov-btn.primary { background: linear-gradient(135deg, var(--arc-accent), color-mix(in srgb, var(--arc-accent) 55%, #fff 12%)); border: none; color: #fff; }
  #arcadeApp .ov-link { margin-top: 10px; background: none; border: none; cursor: pointer; font-family: inherit; color: var(--arc-muted); font-size: 13px; font-weight: 700; }

  #arcadeApp .feed { margin-top: 8px; }
  ");
WriteLiteral(@"#arcadeApp .feed-title { font-size: 10.5px; font-weight: 800; letter-spacing: 1.5px; color: var(--arc-muted); margin-bottom: 6px; }
  #arcadeApp .feed-items { display: flex; gap: 8px; overflow-x: auto; padding-bottom: 4px; }
  #arcadeApp .feed-item {
    display: flex; align-items: center; gap: 7px; flex-shrink: 0;
    background: var(--arc-card); border: 1px solid rgba(255,255,255,.07);
    border-radius: 12px; padding: 6px 11px; font-size: 12px; font-weight: 700;
    animation: arcPopIn .3s;
  }
  #arcadeApp .feed-item .v { font-weight: 900; }
  #arcadeApp .feed-item .v.neg { color: var(--arc-despesa); } #arcadeApp .feed-item .v.pos { color: var(--arc-receita); } #arcadeApp .feed-item .v.trf { color: var(--arc-transfer); }

  #arcConfetti { position: fixed; inset: 0; pointer-events: none; z-index: 2000; }

  #arcadeApp .spinner {
    width: 44px; height: 44px; border-radius: 50%;
    border: 4px solid var(--arc-card-hi); border-top-color: var(--arc-accent);
    animation: arcSpin .8s linear ");
WriteLiteral(@"infinite;
  }
  ");
WriteLiteral(@"@keyframes arcSpin { to { transform: rotate(360deg); } }

  /* Dentro do modal flutuante: usa a altura toda da viewport (overlay tem padding 12px) */
  #arcadeModalOverlay #arcadeApp { height: calc(100dvh - 40px); min-height: 0; }

  ");
WriteLiteral(@"@media (max-width: 576px) {
    #arcadeApp { height: calc(100dvh - 130px); min-height: 0; border-radius: 18px; padding: 10px 12px; }
    #arcadeModalOverlay #arcadeApp { height: calc(100dvh - 32px); }
    #arcadeApp .toggle span { padding: 6px 9px; font-size: 11px; }
    #arcadeApp .opts { gap: 6px; }
  }

  /* Telas baixas (paisagem / phones pequenos / modal apertado): compactar tudo */
  ");
WriteLiteral(@"@media (max-height: 720px) {
    #arcadeApp .amount { font-size: 38px; }
    #arcadeApp .amount small { font-size: 17px; vertical-align: 9px; }
    #arcadeApp .key { font-size: 19px; border-radius: 13px; box-shadow: 0 2px 0 rgba(0,0,0,.35); }
    #arcadeApp .go { padding: 11px; font-size: 15px; margin-top: 8px; border-radius: 14px; }
    #arcadeApp .mode { padding: 6px 0 5px; font-size: 11px; }
    #arcadeApp .mode .ico { font-size: 16px; margin-bottom: 0; }
    #arcadeApp .keypad { gap: 6px; }
    #arcadeApp .feed { display: none; }
  }
</style>

");
Write(Html.AntiForgeryToken());

WriteLiteral(@"
<canvas id=""arcConfetti""></canvas>

<div id=""arcadeWrap"">
  <div id=""arcadeApp"">

    <div class=""topbar"">
      <div class=""arc-title"">⚡ LANÇAMENTO RÁPIDO</div>
      <button class=""icon-btn"" id=""arcCloseBtn"" title=""Fechar"" type=""button"">✕</button>
    </div>

    <div class=""modes"">
      <div class=""mode sel-despesa"" data-mode=""despesa""><span class=""ico"">💸</span>DESPESA</div>
      <div class=""mode"" data-mode=""receita""><span class=""ico"">💰</span>RECEITA</div>
      <div class=""mode"" data-mode=""transfer""><span class=""ico"">🔁</span>TRANSFER</div>
    </div>

    <div id=""stage"">

      <!-- ETAPA: VALOR -->
      <div class=""step on"" id=""step-valor"">
        <div class=""step-title"">QUANTO?</div>
        <div class=""dots"" id=""dots-valor""></div>
        <div class=""amount"" id=""amount"" title=""Pode digitar direto no teclado""><small>R$</small>0,00</div>
        <input id=""kbProxy"" type=""text"" inputmode=""decimal"" autocomplete=""off"" aria-label=""Digitar valor""
               style=""positio");
WriteLiteral(@"n:absolute;width:1px;height:1px;opacity:0;border:0;padding:0;"">
        <div class=""opts"">
          <div class=""toggle"" id=""tglDia"">
            <span class=""on"" data-v=""hoje"">📅 Hoje</span><span data-v=""ontem"">Ontem</span>");
WriteLiteral(@"<span data-v=""outra"" id=""tglOutra"" style=""position:relative;"">Outra…<input
                type=""date"" id=""dateInput"" aria-label=""Escolher data""
                style=""position:absolute;inset:0;width:100%;height:100%;opacity:0;border:0;padding:0;margin:0;
                       -webkit-appearance:none;appearance:none;background:transparent;cursor:pointer;""></span>
          </div>
          <div class=""toggle"" id=""tglPago"">
            <span class=""on"" data-v=""1"">✅ Pago</span><span data-v=""0"">⏳ Pendente</span>
          </div>
        </div>
        <div class=""keypad"" id=""keypad"">
          <button class=""key"" type=""button"">7</button><button class=""key"" type=""button"">8</button><button class=""key"" type=""button"">9</button>
          <button class=""key"" type=""button"">4</button><button class=""key"" type=""button"">5</button><button class=""key"" type=""button"">6</button>
          <button class=""key"" type=""button"">1</button><button class=""key"" type=""button"">2</button><button class=""key"" type=""button"">3</bu");
WriteLiteral(@"tton>
          <button class=""key fn"" type=""button"" data-k=""C"">C</button><button class=""key"" type=""button"">0</button><button class=""key fn"" type=""button"" data-k=""back"">⌫</button>
        </div>
        <button class=""go"" id=""goValor"" type=""button"" disabled>CONTINUAR ➜</button>
      </div>

      <!-- ETAPA: CATEGORIA (despesa/receita) ou ORIGEM (transfer) -->
      <div class=""step"" id=""step-pick"">
        <div class=""step-title"" id=""pickTitle""></div>
        <div class=""dots"" id=""dots-pick""></div>
        <div class=""summary"" id=""sumPick""></div>
        <div class=""grid"" id=""catGrid""></div>
        <div class=""accounts"" id=""accOrigemList"" style=""display:none""></div>
        <button class=""back"" type=""button"" data-back=""valor"">◂ voltar</button>
      </div>

      <!-- ETAPA: SUBCATEGORIA -->
      <div class=""step"" id=""step-sub"">
        <div class=""step-title"">DETALHA MAIS? <b>subcategoria</b></div>
        <div class=""dots"" id=""dots-sub""></div>
        <div class=""summary"" id=""sumSub""");
WriteLiteral(@"></div>
        <div class=""grid"" id=""subGrid""></div>
        <button class=""back"" type=""button"" data-back=""pick"">◂ voltar</button>
      </div>

      <!-- ETAPA: CONTA (ou destino) -->
      <div class=""step"" id=""step-conta"">
        <div class=""step-title"" id=""contaTitle""></div>
        <div class=""dots"" id=""dots-conta""></div>
        <div class=""summary"" id=""sumConta""></div>
        <div class=""desc-row""><input id=""descInput"" maxlength=""120"" placeholder=""descrição (opcional)""></div>
        <div class=""accounts"" id=""accList""></div>
        <button class=""back"" type=""button"" id=""backConta"">◂ voltar</button>
      </div>

      <!-- OVERLAY: ENVIANDO / ERRO -->
      <div id=""errbox"">
        <div id=""sendingWrap"" style=""display:none; flex-direction:column; align-items:center;"">
          <div class=""spinner""></div>
          <div class=""ov-detail"" style=""margin-top:14px"">Lançando...</div>
        </div>
        <div id=""errWrap"" style=""display:none; flex-direction:column; align-items:c");
WriteLiteral(@"enter;"">
          <div class=""ov-big"">😵</div>
          <div class=""ov-title"">Ops!</div>
          <div class=""ov-detail"" id=""errMsg""></div>
          <button class=""ov-btn"" id=""errBack"" type=""button"">VOLTAR</button>
        </div>
      </div>

      <!-- OVERLAY: DUPLICATA -->
      <div id=""dupbox"">
        <div class=""ov-big"">👀</div>
        <div class=""ov-title"">Já vi essa...</div>
        <div class=""ov-detail"" id=""dupMsg""></div>
        <button class=""ov-btn primary"" id=""dupForce"" type=""button"">LANÇAR MESMO ASSIM</button>
        <button class=""ov-link"" id=""dupCancel"" type=""button"">cancelar</button>
      </div>

      <!-- OVERLAY: CONFIRMAÇÃO -->
      <div id=""reward"">
        <div class=""ov-big"" id=""rwEmoji"">🎯</div>
        <div class=""ov-title"" id=""rwTitle"">Lançado!</div>
        <div class=""ov-detail"" id=""rwDetail""></div>
        <button class=""ov-btn primary"" id=""rwNext"" type=""button"">LANÇAR OUTRO ⚡</button>
        <button class=""ov-link"" id=""rwExtrato"" type=""button"">");
WriteLiteral(@"ver no extrato ➜</button>
      </div>
    </div>

    <div class=""feed"">
      <div class=""feed-title"">LANÇADOS AGORA</div>
      <div class=""feed-items"" id=""feed""></div>
    </div>
  </div>
</div>

<script>
(function () {
'use strict';

/* ================== DADOS REAIS (servidor) ================== */
const USER_ID = ");
Write(Model.UsuarioId);

WriteLiteral(";\r\nconst CONTAS  = ");
Write(Html.Raw(Json.Serialize(arcContasMin)));

WriteLiteral(";\r\nconst CATS    = ");
Write(Html.Raw(Json.Serialize(arcCatsMin)));

WriteLiteral(";\r\nconst SUBS    = ");
Write(Html.Raw(Json.Serialize(arcSubsMin)));

WriteLiteral(@";
const AF_TOKEN = document.querySelector('input[name=""__RequestVerificationToken""]').value;
window.CONTAS = CONTAS; window.CATS = CATS; window.SUBS = SUBS; // expostos pra debug/teste

/* ================== PREFERÊNCIAS LOCAIS (última conta + feed da sessão) ================== */
const LS = 'mz_arcade_' + USER_ID;
const today = () => {
  const d = new Date();
  return d.getFullYear() + '-' + String(d.getMonth() + 1).padStart(2, '0') + '-' + String(d.getDate()).padStart(2, '0');
};
const yesterday = () => {
  const d = new Date(Date.now() - 864e5);
  return d.getFullYear() + '-' + String(d.getMonth() + 1).padStart(2, '0') + '-' + String(d.getDate()).padStart(2, '0');
};
const stored = JSON.parse(localStorage.getItem(LS) || 'null') || {};
let game = { lastAccId: stored.lastAccId || 0, feed: stored.feed || [] };
const save = () => localStorage.setItem(LS, JSON.stringify(game));

/* ================== ESTADO DO LANÇAMENTO ================== */
let mode = 'despesa';
let cents = 0;
let pago = ");
WriteLiteral(@"true;
let dia = 'hoje';          // 'hoje' | 'ontem' | 'outra'
let customDate = null;     // yyyy-MM-dd quando dia === 'outra'
let pickedCat = null;
let pickedSub = null;
let pickedOrigem = null;
let sending = false;
let muted = true; // áudio desativado a pedido (sem som no lançamento rápido)
let pendingPayload = null; // guardado pro retry de duplicata

/* ================== HELPERS ================== */
const root = document.getElementById('arcadeApp');
const $ = s => root.querySelector(s);
const $$ = s => root.querySelectorAll(s);
const fmt = c => (c / 100).toLocaleString('pt-BR', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
const esc = s => { const t = document.createElement('span'); t.textContent = s == null ? '' : String(s); return t.innerHTML; };
const norm = s => (s || '').normalize('NFD').replace(/[̀-ͯ]/g, '').toLowerCase();
const MODE_COLOR = { despesa: '#ff4d6d', receita: '#2dd4a0', transfer: '#4da3ff' };
const MODE_SOFT  = { despesa: 'rgba(255,77,109,.16)', receita: 'rgba(45,212,160,.16)', transfer: 'rgba(77,163,255,.16)' };
const TIPO_LABEL = { C: 'Conta corrente', P: 'Poupança', R: 'Cartão ");
WriteLiteral(@"de crédito', I: 'Investimento', E: 'Empréstimo' };

/* emoji por palavra-chave no nome da categoria (fallback: tipo) */
const EMOJI_RULES = [
  [/aliment|comida|restaurante|lanche|ifood|food|refeic/, '🍔'],
  [/mercado|supermerc|feira|hortifrut/, '🛒'],
  [/transport|uber|99|combust|gasolin|carro|veic|estacion|pedagio|onibus|metro/, '🚗'],
  [/casa|moradia|aluguel|condominio|mobilia|reforma/, '🏠'],
  [/saude|farmac|medic|hospital|dentista|plano de saude|consulta/, '💊'],
  [/educac|escola|curso|faculdade|livro|material/, '🎓'],
  [/lazer|divers|cinema|show|streaming|netflix|spotify|game|jogo/, '🎮'],
  [/vestuario|roupa|moda|calcado|sapato/, '👕'],
  [/pet|cachorro|gato|veterinari/, '🐶'],
  [/viage|viaja|hotel|passage|turismo/, '✈️'],
  [/assinatura|internet|telefon|celular|tv |aplicativo/, '📱'],
  [/presente|doac/, '🎁'],
  [/imposto|taxa|tarifa|juros|multa/, '🧾'],
  [/salario|provento|pagamento|folha/, '💼'],
  [/freela|servic|consultoria|bico/, '💻'],
  [/rendiment|investiment|divide");
WriteLiteral(@"ndo|cashback/, '📈'],
  [/reembolso|estorno|devolucao/, '🤝'],
  [/venda/, '🏷️'],
  [/beleza|cabel|estetic|salao|barbear/, '💅'],
  [/academia|esporte|fitness|treino/, '🏋️'],
  [/bar|bebida|cerveja|balada|festa/, '🍻'],
  [/energia|luz|agua|gas/, '💡'],
  [/seguro/, '🛡️'],
  [/cartao|fatura/, '💳'],
  [/banco|financ|emprestimo|divida/, '🏦'],
  [/igreja|dizimo|oferta/, '⛪'],
  [/filho|crianca|bebe|brinquedo/, '🧸'],
  [/trabalho|escritorio/, '🗂️'],
  [/outros|outras|geral|diversos/, '✨'],
];
function catEmoji(nome, tipo) {
  const n = norm(nome);
  for (const [re, em] of EMOJI_RULES) if (re.test(n)) return em;
  return tipo === 'E' ? '💰' : '💸';
}
const AVATAR_COLORS = ['#820ad1', '#ec7000', '#cc092f', '#0a5ce6', '#2dd4a0', '#ff8a3d', '#4da3ff', '#c44dff'];
const avatarColor = nome => AVATAR_COLORS[[...norm(nome)].reduce((a, c) => a + c.charCodeAt(0), 0) % AVATAR_COLORS.length];

/* ================== SOM (WebAudio) ================== */
let actx = null;
function beep(freq, dur, ");
WriteLiteral(@"type, gain) {
  if (muted) return;
  dur = dur || .07; type = type || 'square'; gain = gain || .04;
  try {
    actx = actx || new (window.AudioContext || window.webkitAudioContext)();
    const o = actx.createOscillator(), g = actx.createGain();
    o.type = type; o.frequency.value = freq;
    g.gain.setValueAtTime(gain, actx.currentTime);
    g.gain.exponentialRampToValueAtTime(.0001, actx.currentTime + dur);
    o.connect(g); g.connect(actx.destination);
    o.start(); o.stop(actx.currentTime + dur);
  } catch (e) { /* sem áudio, segue o jogo */ }
}
const sndKey = () => beep(520 + Math.random() * 120, .05, 'square', .03);
const sndPick = () => { beep(660, .08); setTimeout(() => beep(880, .1), 70); };
const sndWin = () => { [523, 659, 784, 1047].forEach((f, i) => setTimeout(() => beep(f, .14, 'triangle', .06), i * 90)); };
const sndErr = () => { beep(220, .15, 'sawtooth', .05); setTimeout(() => beep(180, .2, 'sawtooth', .05), 130); };

// (botão de som removido — áudio desativado)

/* Fe");
WriteLiteral(@"char: dentro do modal flutuante esconde o overlay; na página vai pro Extrato */
function arcadeOverlay() {
  const ov = document.getElementById('arcadeModalOverlay');
  return (ov && ov.contains(root)) ? ov : null;
}
function closeArcade() {
  const ov = arcadeOverlay();
  if (ov) { ov.style.display = 'none'; document.body.style.overflow = ''; }
  else location.href = '/Movimentacoes';
}
$('#arcCloseBtn').onclick = closeArcade;

/* ================== MODOS ================== */
$$('.mode').forEach(el => {
  el.onclick = () => {
    mode = el.dataset.mode;
    $$('.mode').forEach(m => m.className = 'mode');
    el.classList.add('sel-' + mode);
    root.style.setProperty('--arc-accent', MODE_COLOR[mode]);
    root.style.setProperty('--arc-accent-soft', MODE_SOFT[mode]);
    sndKey();
    resetFlow();
  };
});

/* ================== DOTS (progresso) ================== */
function totalSteps() {
  if (mode === 'transfer') return 3;
  return (pickedCat ? SUBS.some(s => s.catId === picke");
WriteLiteral(@"dCat.id) : SUBS.length > 0) ? 4 : 3;
}
function renderDots(container, idx) {
  const total = totalSteps();
  container.innerHTML = '';
  for (let i = 0; i < total; i++) {
    const d = document.createElement('i');
    if (i === idx) d.className = 'on';
    container.appendChild(d);
  }
}

/* ================== TOGGLES (dia / pago) ================== */
function bindToggle(el, cb) {
  el.querySelectorAll('span').forEach(sp => sp.onclick = () => {
    el.querySelectorAll('span').forEach(x => x.classList.remove('on'));
    sp.classList.add('on');
    sndKey();
    cb(sp.dataset.v);
  });
}
bindToggle($('#tglPago'), v => pago = v === '1');

/* ── Dia: Hoje / Ontem / Outra (qualquer data via date picker nativo) ── */
const tglDia = $('#tglDia'), dateInput = $('#dateInput');
function setDiaSel(v) { tglDia.querySelectorAll('span').forEach(x => x.classList.toggle('on', x.dataset.v === v)); }
function diaLabel() {
  if (dia === 'hoje') return 'hoje';
  if (dia === 'ontem') return 'ontem';
");
WriteLiteral(@"  const p = (customDate || today()).split('-');
  return p[2] + '/' + p[1] + (p[0] !== today().slice(0, 4) ? '/' + p[0] : '');
}
function dataStr() { return dia === 'hoje' ? today() : dia === 'ontem' ? yesterday() : (customDate || today()); }
tglDia.querySelectorAll('span').forEach(sp => sp.onclick = () => {
  sndKey();
  const v = sp.dataset.v;
  if (v === 'outra') {
    dateInput.value = customDate || today();
    // No toque, quem abre o seletor é o próprio input (ele cobre este botão) — chamar
    // showPicker() aqui seria redundante. No desktop o clique só foca o campo invisível,
    // então ali showPicker() continua sendo o que abre o calendário.
    const toque = window.matchMedia && window.matchMedia('(pointer: coarse)').matches;
    if (!toque) { try { dateInput.showPicker(); } catch (e) { dateInput.focus(); } }
    return; // só confirma quando escolher no picker (onchange)
  }
  dia = v; customDate = null;
  $('#tglOutra').textContent = 'Outra…';
  setDiaSel(v);
});
dateInput.");
WriteLiteral(@"onchange = () => {
  if (!dateInput.value) return;
  customDate = dateInput.value;
  dia = 'outra';
  $('#tglOutra').textContent = '📅 ' + diaLabel();
  setDiaSel('outra');
  sndPick();
};

/* ================== ETAPA 1: KEYPAD (touch + teclado físico/virtual) ================== */
function applyKey(k) {
  if (k === 'C') cents = 0;
  else if (k === 'back') cents = Math.floor(cents / 10);
  else if (/^[0-9]$/.test(k) && cents < 9999999999) cents = cents * 10 + parseInt(k, 10);
  else return;
  sndKey();
  const a = $('#amount');
  a.innerHTML = '<small>R$</small>' + fmt(cents);
  a.classList.remove('bump'); void a.offsetWidth; a.classList.add('bump');
  $('#goValor').disabled = cents === 0;
}
$('#keypad').addEventListener('click', e => {
  const b = e.target.closest('.key');
  if (b) applyKey(b.dataset.k || b.textContent);
});
$('#goValor').onclick = () => { sndPick(); goStep('pick'); };

/* Teclado virtual mobile: tocar no valor foca input invisível (inputmode numérico) */
const kb");
WriteLiteral(@"Proxy = $('#kbProxy');
$('#amount').addEventListener('click', () => kbProxy.focus({ preventScroll: true }));
kbProxy.addEventListener('beforeinput', e => {
  e.preventDefault();
  if (e.inputType === 'deleteContentBackward') applyKey('back');
  else if (e.inputType === 'insertLineBreak') { if (!$('#goValor').disabled) $('#goValor').click(); }
  else if (e.data) for (const ch of e.data) applyKey(ch);
});

/* Teclado físico (desktop/bluetooth): dígitos, Backspace, Enter, Esc, C */
document.addEventListener('keydown', e => {
  if (e.ctrlKey || e.metaKey || e.altKey) return;
  if (!root.offsetParent) return; // arcade não visível (ex.: modal fechado)
  const t = e.target;
  if (t && t.id === 'descInput') {
    if (e.key === 'Enter') { e.preventDefault(); t.blur(); }
    return;
  }
  if (t && t.id === 'dateInput') return;
  if (t && (t.tagName === 'INPUT' || t.tagName === 'TEXTAREA' || t.tagName === 'SELECT') && t.id !== 'kbProxy') return;

  if ($('#reward').classList.contains('on')) {
    ");
WriteLiteral(@"if (e.key === 'Enter') { e.preventDefault(); $('#rwNext').click(); }
    return;
  }
  if ($('#dupbox').classList.contains('on')) {
    if (e.key === 'Escape') { e.preventDefault(); $('#dupCancel').click(); }
    if (e.key === 'Enter') { e.preventDefault(); $('#dupForce').click(); }
    return;
  }
  if ($('#errbox').classList.contains('on')) {
    if ((e.key === 'Escape' || e.key === 'Enter') && $('#errWrap').style.display !== 'none') { e.preventDefault(); $('#errBack').click(); }
    return;
  }

  if ($('#step-valor').classList.contains('on')) {
    if (/^[0-9]$/.test(e.key)) { e.preventDefault(); applyKey(e.key); }
    else if (e.key === 'Backspace') { e.preventDefault(); applyKey('back'); }
    else if (e.key === 'Delete' || e.key.toLowerCase() === 'c') { e.preventDefault(); applyKey('C'); }
    else if (e.key === 'Enter') { e.preventDefault(); if (!$('#goValor').disabled) $('#goValor').click(); }
    else if (e.key === 'Escape' && arcadeOverlay()) { e.preventDefault(); closeArcade(); }");
WriteLiteral(@"
  } else if (e.key === 'Escape' || e.key === 'Backspace') {
    e.preventDefault(); sndKey();
    if ($('#step-pick').classList.contains('on')) goStep('valor');
    else if ($('#step-sub').classList.contains('on')) goStep('pick');
    else if ($('#step-conta').classList.contains('on')) goStep($('#backConta').dataset.back);
  }
});

/* ================== FILTRO DE CONTAS POR MODO ================== */
function contasForMode() {
  let list = CONTAS;
  if (mode !== 'transfer') list = list.filter(c => c.tipo !== 'I'); // investimento só em transferência
  return [...list].sort((a, b) => (b.id === game.lastAccId ? 1 : 0) - (a.id === game.lastAccId ? 1 : 0));
}

function accCard(a, i, onPick) {
  const d = document.createElement('div');
  d.className = 'acc';
  d.style.setProperty('--i', i);
  const inicial = (a.nome || '?').trim().charAt(0).toUpperCase();
  const logo = document.createElement('div');
  logo.className = 'logo';
  if (a.logo) {
    const img = document.createElement('img');
");
WriteLiteral(@"    img.src = a.logo; img.alt = '';
    img.onerror = () => { logo.textContent = inicial; logo.style.background = avatarColor(a.nome); };
    logo.appendChild(img);
  } else {
    logo.textContent = inicial;
    logo.style.background = avatarColor(a.nome);
  }
  const info = document.createElement('div');
  const nm = document.createElement('div'); nm.className = 'nm'; nm.textContent = a.nome;
  const tp = document.createElement('div'); tp.className = 'tp';
  tp.textContent = (TIPO_LABEL[a.tipo] || a.banco || '') +
    (a.final4 ? ' · final ' + a.final4 : '') +
    (a.shared ? ' · 👥 ' + (a.ownerNome || 'compartilhada') : '');
  info.appendChild(nm); info.appendChild(tp);
  d.appendChild(logo); d.appendChild(info);
  if (a.id === game.lastAccId) {
    const last = document.createElement('span'); last.className = 'last'; last.textContent = 'ÚLTIMA';
    d.appendChild(last);
  }
  d.onclick = () => { if (sending) return; d.classList.add('picked'); onPick(a); };
  return d;
}

/* ========");
WriteLiteral(@"========== ETAPA 2: CATEGORIA ou ORIGEM ================== */
function renderPick() {
  renderDots($('#dots-pick'), 1);
  $('#sumPick').innerHTML = '<span class=""chip val"">R$ ' + fmt(cents) + '</span>' +
    '<span class=""chip"">📅 ' + diaLabel() + (pago ? ' · ✅' : ' · ⏳') + '</span>';

  if (mode === 'transfer') {
    $('#pickTitle').innerHTML = 'SAI DE ONDE? <b>conta de origem</b>';
    $('#catGrid').style.display = 'none';
    const list = $('#accOrigemList');
    list.style.display = 'flex';
    list.innerHTML = '';
    contasForMode().forEach((a, i) => list.appendChild(accCard(a, i, acc => {
      pickedOrigem = acc; sndPick(); goStep('conta');
    })));
  } else {
    $('#pickTitle').innerHTML = (mode === 'despesa' ? 'ONDE FOI?' : 'VEIO DE ONDE?') + ' <b>escolha a categoria</b>';
    $('#accOrigemList').style.display = 'none';
    const grid = $('#catGrid');
    grid.style.display = 'grid';
    grid.innerHTML = '';
    const tipo = mode === 'despesa' ? 'S' : 'E';
    const cats = CA");
WriteLiteral(@"TS.filter(c => c.tipo === tipo);
    if (!cats.length) {
      grid.innerHTML = '<div style=""grid-column:1/-1;color:var(--arc-muted);text-align:center;padding:30px 10px;font-weight:700"">Nenhuma categoria ativa deste tipo. Cadastre em Categorias.</div>';
      return;
    }
    cats.forEach((c, i) => {
      const d = document.createElement('div');
      d.className = 'cat'; d.style.setProperty('--i', i);
      d.innerHTML = '<span class=""em"">' + catEmoji(c.nome, c.tipo) + '</span><span class=""nm""></span>';
      d.querySelector('.nm').textContent = c.nome;
      d.onclick = () => {
        pickedCat = c; pickedSub = null;
        d.classList.add('picked'); sndPick();
        const subs = SUBS.filter(s => s.catId === c.id);
        setTimeout(() => goStep(subs.length ? 'sub' : 'conta'), 140);
      };
      grid.appendChild(d);
    });
  }
}

/* ================== ETAPA: SUBCATEGORIA ================== */
function renderSub() {
  renderDots($('#dots-sub'), 2);
  $('#sumSub').innerHTML =");
WriteLiteral(@" '<span class=""chip val"">R$ ' + fmt(cents) + '</span>' +
    '<span class=""chip"">' + catEmoji(pickedCat.nome, pickedCat.tipo) + ' ' + esc(pickedCat.nome) + '</span>';
  const grid = $('#subGrid');
  grid.innerHTML = '';

  const skip = document.createElement('div');
  skip.className = 'cat skip'; skip.style.setProperty('--i', 0);
  skip.innerHTML = '<span class=""em"">⏭️</span><span class=""nm"">Pular</span>';
  skip.onclick = () => { pickedSub = null; sndPick(); goStep('conta'); };
  grid.appendChild(skip);

  SUBS.filter(s => s.catId === pickedCat.id).forEach((s, i) => {
    const d = document.createElement('div');
    d.className = 'cat'; d.style.setProperty('--i', i + 1);
    d.innerHTML = '<span class=""em"">' + catEmoji(s.nome, pickedCat.tipo) + '</span><span class=""nm""></span>';
    d.querySelector('.nm').textContent = s.nome;
    d.onclick = () => { pickedSub = s; d.classList.add('picked'); sndPick(); setTimeout(() => goStep('conta'), 140); };
    grid.appendChild(d);
  });
}

/* ===========");
WriteLiteral(@"======= ETAPA FINAL: CONTA / DESTINO ================== */
function renderConta() {
  renderDots($('#dots-conta'), totalSteps() - 1);
  const chips = ['<span class=""chip val"">R$ ' + fmt(cents) + '</span>'];
  if (mode === 'transfer') {
    $('#contaTitle').innerHTML = 'VAI PRA ONDE? <b>conta de destino</b>';
    chips.push('<span class=""chip"">' + esc(pickedOrigem.nome) + ' ➜</span>');
    $('#backConta').dataset.back = 'pick';
    $('#descInput').placeholder = 'descrição (opcional) — padrão: Transferência';
  } else {
    $('#contaTitle').innerHTML = (mode === 'despesa' ? 'PAGOU COM O QUÊ?' : 'CAIU ONDE?') + ' <b>um toque e pronto</b>';
    chips.push('<span class=""chip"">' + catEmoji(pickedCat.nome, pickedCat.tipo) + ' ' + esc(pickedCat.nome) + (pickedSub ? ' › ' + esc(pickedSub.nome) : '') + '</span>');
    $('#backConta').dataset.back = (pickedCat && SUBS.some(s => s.catId === pickedCat.id)) ? 'sub' : 'pick';
    $('#descInput').placeholder = 'descrição (opcional) — padrão: ' + (pickedSub ? pickedCat.nome + '");
WriteLiteral(@" - ' + pickedSub.nome : pickedCat.nome);
  }
  $('#sumConta').innerHTML = chips.join('');
  const list = $('#accList');
  list.innerHTML = '';
  let contas = contasForMode();
  if (mode === 'transfer') contas = contas.filter(c => !(c.id === pickedOrigem.id && c.ownerId === pickedOrigem.ownerId));
  contas.forEach((a, i) => list.appendChild(accCard(a, i, acc => { sndPick(); launch(acc); })));
}

/* ================== NAVEGAÇÃO ================== */
function goStep(name) {
  $$('.step').forEach(s => s.classList.remove('on'));
  $('#step-' + name).classList.add('on');
  if (name === 'valor') renderDots($('#dots-valor'), 0);
  if (name === 'pick') renderPick();
  if (name === 'sub') renderSub();
  if (name === 'conta') renderConta();
}
$$('.back').forEach(b => b.onclick = () => { sndKey(); goStep(b.dataset.back); });

function resetFlow() {
  cents = 0; pickedCat = null; pickedSub = null; pickedOrigem = null; pendingPayload = null;
  $('#amount').innerHTML = '<small>R$</small>0,00';
  $('#");
WriteLiteral(@"goValor').disabled = true;
  $('#descInput').value = '';
  $('#reward').classList.remove('on');
  $('#errbox').classList.remove('on');
  $('#dupbox').classList.remove('on');
  goStep('valor');
}

/* ================== LANÇAR (POST real) ================== */
function buildPayload(conta, forceCreate) {
  return {
    mode: mode,
    valor: cents / 100,
    data: dataStr(),
    contaId: mode === 'transfer' ? pickedOrigem.id : conta.id,
    contaDestinoId: mode === 'transfer' ? conta.id : 0,
    categoriaId: pickedCat ? pickedCat.id : 0,
    subcategoriaId: pickedSub ? pickedSub.id : 0,
    descricao: $('#descInput').value.trim(),
    pago: pago,
    ownerUsuarioId: mode === 'transfer'
      ? (pickedOrigem.shared ? pickedOrigem.ownerId : 0)
      : (conta.shared ? conta.ownerId : 0),
    forceCreate: !!forceCreate
  };
}

async function launch(conta) {
  if (sending) return;
  sending = true;
  const payload = buildPayload(conta, false);
  pendingPayload = { payload, conta };
  s");
WriteLiteral(@"howSending();
  await send(payload, conta);
}

async function send(payload, conta) {
  try {
    const resp = await fetch('/Movimentacoes/ArcadeLaunch', {
      method: 'POST',
      headers: {
        'Content-Type': 'application/json',
        'RequestVerificationToken': AF_TOKEN,
        'X-Requested-With': 'XMLHttpRequest'
      },
      body: JSON.stringify(payload)
    });
    if (!resp.ok) throw new Error('HTTP ' + resp.status);
    const r = await resp.json();
    sending = false;
    if (r.success) { hideOverlays(); celebrate(conta); }
    else if (r.duplicate) { showDup(r.message); }
    else { showErr(r.message || 'Erro ao lançar.'); }
  } catch (e) {
    sending = false;
    showErr('Falha de conexão. Tenta de novo?');
  }
}

function showSending() {
  hideOverlays();
  $('#errbox').classList.add('on');
  $('#sendingWrap').style.display = 'flex';
  $('#errWrap').style.display = 'none';
}
function showErr(msg) {
  sndErr();
  $('#errbox').classList.add('on');
  $");
WriteLiteral(@"('#sendingWrap').style.display = 'none';
  $('#errWrap').style.display = 'flex';
  $('#errMsg').textContent = msg;
}
function showDup(msg) {
  $('#errbox').classList.remove('on');
  $('#dupbox').classList.add('on');
  $('#dupMsg').textContent = msg || 'Existe um lançamento parecido. Criar mesmo assim?';
}
function hideOverlays() {
  $('#errbox').classList.remove('on');
  $('#dupbox').classList.remove('on');
}
$('#errBack').onclick = () => { hideOverlays(); $$('.acc.picked').forEach(x => x.classList.remove('picked')); };
$('#dupCancel').onclick = () => { hideOverlays(); $$('.acc.picked').forEach(x => x.classList.remove('picked')); };
$('#dupForce').onclick = async () => {
  if (!pendingPayload || sending) return;
  sending = true;
  pendingPayload.payload.forceCreate = true;
  showSending();
  await send(pendingPayload.payload, pendingPayload.conta);
};

/* ================== CONFIRMAÇÃO ================== */
function celebrate(conta) {
  game.lastAccId = conta.id;

  const desc = mo");
WriteLiteral(@"de === 'transfer'
    ? pickedOrigem.nome + ' ➜ ' + conta.nome
    : catEmoji(pickedCat.nome, pickedCat.tipo) + ' ' + (pickedSub ? pickedCat.nome + ' › ' + pickedSub.nome : pickedCat.nome);
  const cls = mode === 'despesa' ? 'neg' : mode === 'receita' ? 'pos' : 'trf';
  const sig = mode === 'despesa' ? '−' : mode === 'receita' ? '+' : '⇄';
  game.feed.unshift({ desc, val: sig + ' R$ ' + fmt(cents), cls });
  game.feed = game.feed.slice(0, 12);
  save();

  const EMO = { despesa: '🎯', receita: '🤑', transfer: '🔁' };
  $('#rwEmoji').textContent = EMO[mode];
  $('#rwTitle').textContent = mode === 'receita' ? 'Dinheiro na conta!' : mode === 'transfer' ? 'Transferido!' : 'Lançado!';
  $('#rwDetail').textContent = desc + '  ·  R$ ' + fmt(cents) + (mode === 'transfer' ? '' : '  ·  ' + conta.nome) + (pago ? '' : '  ·  pendente');
  $('#reward').classList.add('on');

  confettiBurst();
  sndWin();
  if (navigator.vibrate) navigator.vibrate([30, 40, 60]);

  renderFeed();
}
$('#rwNext').onclick =");
WriteLiteral(@" () => { sndKey(); resetFlow(); };
$('#rwExtrato').onclick = () => { location.href = '/Movimentacoes'; };

/* ================== FEED ================== */
function renderFeed() {
  const wrap = $('#feed');
  wrap.innerHTML = '';
  if (!game.feed.length) {
    wrap.innerHTML = '<div class=""feed-item"" style=""color:var(--arc-muted)"">Nenhum ainda — lança o primeiro! 🚀</div>';
    return;
  }
  game.feed.forEach(f => {
    const d = document.createElement('div');
    d.className = 'feed-item';
    const s1 = document.createElement('span'); s1.textContent = f.desc;
    const s2 = document.createElement('span'); s2.className = 'v ' + f.cls; s2.textContent = f.val;
    d.appendChild(s1); d.appendChild(s2);
    wrap.appendChild(d);
  });
}

/* ================== CONFETTI ================== */
const cv = document.getElementById('arcConfetti'), cx = cv.getContext('2d');
let parts = [], confettiRunning = false;
function sizeCanvas() { cv.width = innerWidth; cv.height = innerHeight; }
addEventLi");
WriteLiteral(@"stener('resize', sizeCanvas); sizeCanvas();
const COLORS = ['#ffc24d', '#ff4d6d', '#2dd4a0', '#4da3ff', '#c44dff', '#ff8a3d', '#fff'];
function confettiBurst() {
  const r = root.getBoundingClientRect();
  const ox = r.left + r.width / 2, oy = r.top + r.height * .45;
  for (let i = 0; i < 120; i++) {
    parts.push({
      x: ox + (Math.random() * 120 - 60),
      y: oy,
      vx: (Math.random() - .5) * 14,
      vy: -Math.random() * 13 - 4,
      g: .35 + Math.random() * .15,
      s: 5 + Math.random() * 6,
      r: Math.random() * Math.PI,
      vr: (Math.random() - .5) * .3,
      c: COLORS[(Math.random() * COLORS.length) | 0],
      life: 90 + Math.random() * 50
    });
  }
  if (!confettiRunning) { confettiRunning = true; tick(); }
}
function tick() {
  cx.clearRect(0, 0, cv.width, cv.height);
  parts = parts.filter(p => p.life > 0 && p.y < cv.height + 30);
  for (const p of parts) {
    p.x += p.vx; p.y += p.vy; p.vy += p.g; p.vx *= .985; p.r += p.vr; p.life--;
    cx.save();
");
WriteLiteral(@"    cx.translate(p.x, p.y); cx.rotate(p.r);
    cx.globalAlpha = Math.min(1, p.life / 40);
    cx.fillStyle = p.c;
    cx.fillRect(-p.s / 2, -p.s / 2, p.s, p.s * .6);
    cx.restore();
  }
  if (parts.length) requestAnimationFrame(tick); else confettiRunning = false;
}

/* ================== BOOT ================== */
renderDots($('#dots-valor'), 0);
renderFeed();
// Hook pro modal do Extrato: reabrir = começar lançamento novo do zero
window.MZArcadeReset = () => { resetFlow(); renderFeed(); };
})();
</script>

");
        }

        [RazorInject]
        public IEditionService Edition { get; private set; }

        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<ArcadeViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
