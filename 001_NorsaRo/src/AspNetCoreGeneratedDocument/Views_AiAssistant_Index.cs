/*
 * Renders the assistant chat page: ExecuteAsync writes a style block, the chat markup with
 * suggestion chips, two inline scripts, a help modal and a script tag for an extra file, in that
 * order, into the response. The first script removes service worker registrations and caches. The
 * second holds the chat logic, which sends each message to /AiAssistant/Ask. When the text looks
 * like a command to record an entry, it first tries /AiAssistant/ParseExpense and redirects to a
 * form if that call succeeds. Chips with an onclick handler and the modal items all go through
 * useSuggestedQuestion, which fills the input and calls sendMessage. Screen context arrives
 * through query parameters and same-origin postMessage events and is added to each Ask request.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Web;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// The Identifier metadata ties this class to the view path /Views/AiAssistant/Index.cshtml,
    /// which is how the view engine finds it when that path is resolved. CreateNewOnMetadataUpdate
    /// tells hot reload to build a new type when the view changes rather than patching this one.
    /// The base RazorPage&lt;dynamic&gt; gives the page an untyped model, and nothing below reads
    /// Model.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/AiAssistant/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_AiAssistant_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Holds the context of the tag helper element being rendered.
        /// __tagHelperScopeManager.Begin assigns it and End replaces it, so it is only meaningful
        /// between those two calls in ExecuteAsync.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to the current context. There is one runner per page
        /// instance, and it is reused for each tag helper element; here that is only the final
        /// script tag.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The backing field starts null, and this property creates the manager on its first read.
        /// Later reads return the same instance, so Begin and End in ExecuteAsync work on one
        /// shared stack of contexts.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    // The start and end callbacks let a tag helper send writes into a temporary
                    // buffer while its child content renders, and then restore the page's own
                    // writer.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Holds the helper that rewrites the ~/ prefix in the final script tag's src. ExecuteAsync
        /// creates it with CreateTagHelper just before it is used.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes output strictly top to bottom. Each WriteLiteral appends the next slice of markup
        /// verbatim, and the slices break mid-token, such as a color value split across two calls,
        /// so only their concatenation forms valid CSS, HTML and JavaScript. Inside these verbatim
        /// strings a doubled quote stands for one quote character in the output.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
  // Stores the page title under the Title key of ViewData, which is shared with the layout and any
  // other views rendered for the same request.
  ViewData["Title"] = "Assistente Financeiro IA";
            // Light colors are the defaults. The [data-bs-theme="dark"] rules override them
            // whenever an ancestor element carries the Bootstrap dark theme attribute. The dark
            // rules for the tip box, its text and its code need !important because those elements
            // also set background and color in inline style attributes, which would otherwise win
            // over a stylesheet rule.
            WriteLiteral(@"
<style>
    .ai-container {
        max-width: 900px;
        margin: 0 auto;
        padding: 1rem;
    }

    .ai-header {
        text-align: center;
        margin-bottom: 1rem;
        animation: fadeInDown 0.5s ease-out;
    }

    /* ── Dark mode (segue data-bs-theme do layout) ── */
    [data-bs-theme=""dark""] .ai-header h1 { color: #e7e9ee; }
    [data-bs-theme=""dark""] .ai-header p { color: #8b97a8; }
    [data-bs-theme=""dark""] .ai-chat-card { background: #1b1e27; }
    [data-bs-theme=""dark""] .chat-messages { background: #20242f; }
    [data-bs-theme=""dark""] .message-content { background: #242938; color: #e7e9ee; box-shadow: 0 1px 3px rgba(0,0,0,.4); }
    [data-bs-theme=""dark""] .welcome-message { color: #8b97a8; }
    [data-bs-theme=""dark""] .welcome-message h3 { color: #e7e9ee; }
    [data-bs-theme=""dark""] .chat-input-container { background: #1b1e27; border-top-color: rgba(255,");
            // The dark input keeps the #667eea focus border used in light mode and only darkens
            // its background. The dark link colors are lightened so they stay readable on the dark
            // message bubbles.
            WriteLiteral(@"255,255,.08); }
    [data-bs-theme=""dark""] .chat-input { background: #242938; border-color: rgba(255,255,255,.1); color: #e7e9ee; }
    [data-bs-theme=""dark""] .chat-input:focus { background: #2a2f3e; border-color: #667eea; }
    [data-bs-theme=""dark""] .chat-input::placeholder { color: #8b97a8; }
    [data-bs-theme=""dark""] .ai-link { color: #a5b4fc; border-bottom-color: #a5b4fc; }
    [data-bs-theme=""dark""] .ai-link:hover { color: #c4b5fd; border-bottom-color: #c4b5fd; background: rgba(99,102,241,.15); }
    [data-bs-theme=""dark""] .ai-tip-box { background: linear-gradient(135deg, rgba(14,165,233,.12) 0%, rgba(59,130,246,.1) 100%) !important; }
    [data-bs-theme=""dark""] .ai-tip-text { color: #93c5fd !important; }
    [data-bs-theme=""dark""] .ai-tip-code { background: #242938 !important; color: #a5b4fc !important; }

    .ai-header h1 {
        font-size: 1.75rem;
        font-weight: 700;
        color: #1e293b;
        margin-bottom: 0.25rem;
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 0.5rem;
    }

    .ai-header p {
        color: #");
            // .ai-chat-card is a flex column with a fixed height of 550px. .chat-messages takes
            // the leftover space with flex: 1 and scrolls vertically, which keeps the input bar
            // pinned at the bottom while the conversation grows.
            WriteLiteral(@"64748b;
        font-size: 0.9rem;
    }

    .ai-chat-card {
        background: white;
        border-radius: 12px;
        box-shadow: 0 2px 4px rgba(0, 0, 0, 0.1);
        display: flex;
        flex-direction: column;
        height: 550px;
        animation: fadeIn 0.6s ease-out;
    }

    .chat-messages {
        flex: 1;
        padding: 1rem;
        overflow-y: auto;
        display: flex;
        flex-direction: column;
        gap: 1rem;
        background: #f8fafc;
    }

    .chat-message {
        display: flex;
        gap: 0.75rem;
        animation: slideIn 0.3s ease-out;
    }

    .message-avatar {
        width: 40px;
        height: 40px;
        border-radius: 50%;
        display: flex;
        align-items: center;
        justify-content: center;
        flex-shrink: 0;
        font-size: 1.2rem;
    }

    .message-avatar.user {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
    }

    .message-avatar.ai {
       ");
            // .message-content.user-message switches the bubble to the purple gradient with white
            // text. The .ai-link rules nested under it recolor links so they stay readable on that
            // background.
            WriteLiteral(@" background: linear-gradient(135deg, #10b981 0%, #059669 100%);
    }

    .message-content {
        flex: 1;
        background: white;
        padding: 1rem 1.25rem;
        border-radius: 12px;
        color: #1e293b;
        line-height: 1.6;
        box-shadow: 0 1px 3px 0 rgba(0, 0, 0, 0.1);
    }

    .message-content.user-message {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        color: white;
    }

    .ai-link {
        color: #667eea;
        text-decoration: none;
        font-weight: 600;
        border-bottom: 1px solid #667eea;
        transition: all 0.2s ease;
    }

    .ai-link:hover {
        color: #764ba2;
        border-bottom-color: #764ba2;
        background: rgba(102, 126, 234, 0.1);
        padding: 2px 4px;
        border-radius: 4px;
    }

    .message-content.user-message .ai-link {
        color: white;
        border-bottom-color: rgba(255, 255, 255, 0.5);
    }

    .message-content.user-message .ai-link:");
            // .chat-input uses resize: none, so its height changes only through the script's input
            // handler, within min-height 50px and max-height 150px. The 150px cap matches the
            // Math.min limit in that handler.
            WriteLiteral(@"hover {
        border-bottom-color: white;
        background: rgba(255, 255, 255, 0.2);
    }

    .chat-input-container {
        padding: 1.5rem;
        border-top: 1px solid #e2e8f0;
        background: white;
        border-radius: 0 0 16px 16px;
    }

    .chat-input-wrapper {
        display: flex;
        gap: 1rem;
        align-items: flex-end;
    }

    .chat-input {
        flex: 1;
        background: #f1f5f9;
        border: 2px solid #e2e8f0;
        border-radius: 12px;
        padding: 1rem 1.25rem;
        color: #1e293b;
        font-size: 0.95rem;
        resize: none;
        min-height: 50px;
        max-height: 150px;
        transition: all 0.3s ease;
        font-family: inherit;
    }

    .chat-input:focus {
        outline: none;
        border-color: #667eea;
        background: white;
    }

    .chat-input::placeholder {
        color: #94a3b8;
    }

    .send-button {
        background: linear-gradient(135deg, #667eea 0%, #764ba");
            // .send-button:disabled dims the button and shows a not-allowed cursor. The hover lift
            // applies only under :not(:disabled), so the button stays still while sendMessage has
            // it disabled during a request. The three loading dots share the bounce animation, and
            // the delays of -0.32s and -0.16s on the first two make the dots pulse one after
            // another.
            WriteLiteral(@"2 100%);
        border: none;
        border-radius: 12px;
        padding: 1rem 2rem;
        color: white;
        font-weight: 600;
        cursor: pointer;
        transition: all 0.3s ease;
        display: flex;
        align-items: center;
        gap: 0.5rem;
        box-shadow: 0 4px 6px -1px rgba(102, 126, 234, 0.3);
    }

    .send-button:hover:not(:disabled) {
        transform: translateY(-2px);
        box-shadow: 0 10px 15px -3px rgba(102, 126, 234, 0.4);
    }

    .send-button:disabled {
        opacity: 0.5;
        cursor: not-allowed;
    }

    .loading-indicator {
        display: flex;
        gap: 0.5rem;
        padding: 0.5rem 0;
    }

    .loading-dot {
        width: 8px;
        height: 8px;
        border-radius: 50%;
        background: #10b981;
        animation: bounce 1.4s infinite ease-in-out both;
    }

    .loading-dot:nth-child(1) { animation-delay: -0.32s; }
    .loading-dot:nth-child(2) { animation-delay: -0.16s; }

    .welc");
            // .quick-questions-chips wraps chips onto new lines and centers them. white-space:
            // nowrap keeps each chip label on one line, so a long label widens its chip instead of
            // breaking.
            WriteLiteral(@"ome-message {
        text-align: center;
        padding: 2rem 1.5rem;
        color: #64748b;
    }

    .welcome-message h3 {
        font-size: 1.5rem;
        margin-bottom: 1rem;
        color: #1e293b;
    }

    .quick-questions-chips {
        display: flex;
        flex-wrap: wrap;
        gap: 0.5rem;
        margin-top: 1rem;
        justify-content: center;
    }

    .question-chip {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        color: white;
        border: none;
        border-radius: 20px;
        padding: 0.5rem 1rem;
        font-size: 0.85rem;
        font-weight: 500;
        cursor: pointer;
        transition: all 0.3s ease;
        box-shadow: 0 2px 4px rgba(102, 126, 234, 0.2);
        white-space: nowrap;
    }

    .question-chip:hover {
        transform: translateY(-2px);
        box-shadow: 0 4px 8px rgba(102, 126, 234, 0.3);
        background: linear-gradient(135deg, #764ba2 0%, #667eea 100%);
    }

    .");
            // :active sets the hover lift back to translateY(0), so a chip looks pressed while the
            // mouse button is held down.
            WriteLiteral(@"question-chip:active {
        transform: translateY(0);
    }

    ");
            // fadeIn plays once on .ai-chat-card when the page appears.
            WriteLiteral(@"@keyframes fadeIn {
        from { opacity: 0; }
        to { opacity: 1; }
    }

    ");
            // fadeInDown is used by .ai-header: the header slides in from 20px above while fading
            // in.
            WriteLiteral(@"@keyframes fadeInDown {
        from {
            opacity: 0;
            transform: translateY(-20px);
        }
        to {
            opacity: 1;
            transform: translateY(0);
        }
    }

    ");
            // slideIn runs on every .chat-message, so each row appended by addMessage or
            // addLoadingMessage slides in from 20px to the left.
            WriteLiteral(@"@keyframes slideIn {
        from {
            opacity: 0;
            transform: translateX(-20px);
        }
        to {
            opacity: 1;
            transform: translateX(0);
        }
    }

    ");
            // bounce scales a dot from 0 up to full size at 40% of the 1.4s cycle and back to 0 at
            // 80%. The dot stays hidden for the rest of the cycle.
            WriteLiteral(@"@keyframes bounce {
        0%, 80%, 100% { transform: scale(0); }
        40% { transform: scale(1); }
    }

    ");
            // At widths of 768px or less the card height becomes calc(100vh - 180px) instead of
            // 550px, so a 700px-tall viewport gives a 520px card. The other rules in this block
            // shrink padding and font sizes.
            WriteLiteral(@"@media (max-width: 768px) {
        .ai-container {
            padding: 0.5rem;
        }

        .ai-header h1 {
            font-size: 1.3rem;
        }

        .ai-header p {
            font-size: 0.85rem;
        }

        .ai-chat-card {
            height: calc(100vh - 180px);
            border-radius: 8px;
        }

        .welcome-message {
            padding: 1.5rem 1rem;
        }

        .welcome-message h3 {
            font-size: 1.1rem;
            margin-bottom: 0.5rem;
        }

        .welcome-message p {
            font-size: 0.85rem;
            margin-bottom: 1rem;
        }

        .quick-questions-chips {
            gap: 0.4rem;
        }

        .question-chip {
            font-size: 0.75rem;
            padding: 0.4rem 0.8rem;
        }

        .chat-input-container {
            padding: 1rem;
        }

        .chat-input {
            font-size: 0.9rem;
        }

        .send-button {
            padding: 0.6rem ");
            // The header's help button calls showHelpModal through onclick. That function is
            // declared in the second script further down, and the call works because it is looked
            // up at click time, after that script has run.
            WriteLiteral(@"1rem;
            font-size: 0.85rem;
        }

        .message-content {
            font-size: 0.9rem;
        }

        .model-badge {
            font-size: 0.7rem;
            padding: 0.2rem 0.5rem;
        }
    }
</style>

<div class=""ai-container"">
    <div class=""ai-header"">
        <h1>
            <span>&#129302;</span> Assistente Financeiro IA
            <button class=""btn btn-link btn-sm text-muted"" onclick=""showHelpModal()"" title=""Ver perguntas sugeridas"" style=""font-size: 1.2rem; padding: 0.25rem 0.5rem;"">
                <i class=""bi bi-question-circle""></i>
            </button>
        </h1>
        <p>Pergunte sobre suas finan&#231;as ou lance despesas/receitas com comandos naturais</p>
    </div>

    <div class=""ai-chat-card"">
        <div class=""chat-messages"" id=""chatMessages"">
            <div class=""welcome-message"">
                <h3>&#128075; Ol&#225;! Como posso ajudar?</h3>
                <p>Fa&#231;a perguntas sobre suas finan&#231;as <strong>OU</strong> lance despesas/receit");
            // The example command in the tip box is plain display text and sends nothing. Only the
            // chips below are wired to the chat.
            WriteLiteral(@"as com comandos naturais!</p>
                
                <div class=""ai-tip-box"" style=""background: linear-gradient(135deg, #f0f9ff 0%, #e0f2fe 100%); border-left: 4px solid #0ea5e9; padding: 1rem; border-radius: 8px; margin: 1rem 0; text-align: left;"">
                    <p class=""ai-tip-text"" style=""margin: 0; font-size: 0.9rem; color: #0c4a6e;"">
                        <strong>&#128161; Novo!</strong> Voc&#234; pode lan&#231;ar despesas/receitas diretamente no chat:<br>
                        <code class=""ai-tip-code"" style=""background: white; padding: 0.2rem 0.5rem; border-radius: 4px; font-size: 0.85rem; color: #667eea;"">
                            &quot;lan&#231;ar 50 reais de almo&#231;o no cart&#227;o&quot;
                        </code>
                    </p>
                </div>
                
                <p style=""font-size: 0.9rem; color: #64748b; margin-bottom: 0.5rem;""><strong>&#128221; Lan&#231;amentos R&#225;pidos:</strong></p>
                <div class=""quick-questions-chips"">
                    <button class=""quest");
            // Each chip passes a fixed sentence to useSuggestedQuestion. All four reach
            // ParseExpense. For example, 'lançar 50 reais de almoço' does not open with a question
            // word, contains the launch token lançar and has the digit 5, so sendMessage tries to
            // parse it as an entry before asking.
            WriteLiteral(@"ion-chip"" onclick=""useSuggestedQuestion('lançar 50 reais de almoço')"" style=""background: linear-gradient(135deg, #10b981 0%, #059669 100%);"">
                        &#128184; Lan&#231;ar despesa
                    </button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('despesa de 100 no cartão categoria alimentação')"" style=""background: linear-gradient(135deg, #10b981 0%, #059669 100%);"">
                        &#128179; Despesa no cart&#227;o
                    </button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('recebi 5000 de salário hoje')"" style=""background: linear-gradient(135deg, #3b82f6 0%, #2563eb 100%);"">
                        &#128176; Lan&#231;ar receita
                    </button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('comprei notebook de 3000 parcelado em 12x')"" style=""background: linear-gradient(135deg, #10b981 0%, #059669 100%);"">
                        &#128722; Compra parcelada
                    </b");
            // The transfer chip starts hidden with display: none and, unlike the others, has no
            // inline onclick. The frequent-question chips that follow write accented letters as
            // HTML entities inside the onclick attribute. The browser decodes these before running
            // the handler, so 'Quanto gastei este m&#234;s?' reaches sendMessage as 'Quanto gastei
            // este mês?'.
            WriteLiteral(@"utton>
                    <!-- Dynamic transfer button (only shows if user has 2+ accounts) -->
                    <button id=""transferButton"" class=""question-chip"" style=""background: linear-gradient(135deg, #f59e0b 0%, #d97706 100%); display: none;"">
                        &#128260; Transfer&#234;ncia
                    </button>
                </div>

                <p style=""font-size: 0.9rem; color: #64748b; margin: 1.5rem 0 0.5rem;""><strong>&#128172; Perguntas Frequentes:</strong></p>
                <div class=""quick-questions-chips"">
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quanto gastei este m&#234;s?')"">&#128176; Quanto gastei este m&#234;s?</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Qual o saldo das minhas contas?')"">&#128181; Saldo das contas</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quais as categorias com maiores gastos?')"">&#128202; Maiores gastos</button>
                    <button class=""que");
            // These chips go only to Ask, even the one with a number. 'Onde posso economizar R$
            // 500?' opens with onde and contains economizar, so it counts as a question, and the
            // digits in 500 never make it a launch command.
            WriteLiteral(@"stion-chip"" onclick=""useSuggestedQuestion('Estou dentro do orçamento?')"">&#127919; Status do orçamento</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Compare meus gastos deste mês com o mês passado')"">&#9878;&#65039; Comparar per&#237;odos</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Projeção de saldo para os próximos 3 meses')"">&#128302; Proje&#231;&#227;o de saldo</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quais gastos são incomuns este mês?')"">&#128680; Detectar anomalias</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Onde posso economizar R$ 500?')"">&#128161; Sugest&#245;es de economia</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Em qual dia da semana gasto mais?')"">&#128197; Padr&#227;o semanal</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quais contas vencem esta semana?')"">&#128276; Pr&#243;ximos vencimentos</butt");
            // The goal chips use the same useSuggestedQuestion path, with a purple gradient set
            // inline. None of them contains a digit, so the launch test fails and all of them are
            // sent to Ask.
            WriteLiteral(@"on>
                </div>

                <p style=""font-size: 0.9rem; color: #64748b; margin: 1.5rem 0 0.5rem;""><strong>&#127919; Metas Financeiras:</strong></p>
                <div class=""quick-questions-chips"">
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Como estão minhas metas financeiras?')"" style=""background: linear-gradient(135deg, #8b5cf6 0%, #6d28d9 100%);"">&#127919; Status das metas</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quanto falta para atingir minhas metas?')"" style=""background: linear-gradient(135deg, #8b5cf6 0%, #6d28d9 100%);"">&#128202; Progresso das metas</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Quanto preciso economizar por mês para atingir minhas metas?')"" style=""background: linear-gradient(135deg, #8b5cf6 0%, #6d28d9 100%);"">&#128176; Economia mensal necessária</button>
                    <button class=""question-chip"" onclick=""useSuggestedQuestion('Onde posso economizar para");
            // The textarea starts at one row, and the input handler grows it. The send button has
            // no inline handler; the script attaches sendMessage to its click event by id. The
            // first script is an immediately invoked async function. Where the browser supports
            // service workers, it unregisters every registration one at a time, awaiting each.
            WriteLiteral(@" investir nas metas?')"" style=""background: linear-gradient(135deg, #8b5cf6 0%, #6d28d9 100%);"">&#128161; Potencial de economia</button>
                </div>
            </div>
        </div>

        <div class=""chat-input-container"">
            <div class=""chat-input-wrapper"">
                <textarea 
                    id=""chatInput"" 
                    class=""chat-input"" 
                    placeholder=""Digite sua pergunta aqui...""
                    rows=""1""></textarea>
                <button id=""sendButton"" class=""send-button"">
                    <span>Enviar</span>
                    <span>&#128228;</span>
                </button>
            </div>
        </div>
    </div>
</div>

<script>
    // CRITICAL: Force unregister ALL service workers and prevent re-registration
    (async function() {
        if ('serviceWorker' in navigator) {
            // Unregister all service workers
            const registrations = await navigator.serviceWorker.getRegistrations();
           ");
            // Every Cache Storage entry is then deleted in turn. The sessionStorage flag limits
            // the reload to once per tab session: the first load sets the flag and reloads, and
            // later loads find it and only log. The unregistering and cache deletion still run on
            // every load, before the flag check. Where navigator has no serviceWorker, nothing in
            // this function runs, the cache clearing included.
            WriteLiteral(@" for(let registration of registrations) {
                await registration.unregister();
                console.log('[AI_ASSISTANT] Unregistered SW:', registration.scope);
            }
            
            // Clear all caches
            if ('caches' in window) {
                const cacheNames = await caches.keys();
                for(let cacheName of cacheNames) {
                    await caches.delete(cacheName);
                    console.log('[AI_ASSISTANT] Deleted cache:', cacheName);
                }
            }
            
            // Mark as cleaned and reload ONCE
            if (!sessionStorage.getItem('sw_cleaned_v3')) {
                sessionStorage.setItem('sw_cleaned_v3', 'true');
                console.log('[AI_ASSISTANT] Reloading to apply changes...');
                window.location.reload(true);
            } else {
                console.log('[AI_ASSISTANT] SW and caches cleared, ready to load fresh code');
            }
        }
    })();
</");
            // Closes the first script and opens the second with a data-version attribute, whose
            // value is written next.
            WriteLiteral("script>\r\n\r\n<script data-version=\"");
                     // Write HTML-encodes the current UTC tick count into data-version, so each
                     // response carries a different number on this tag.
                     Write(DateTime.UtcNow.Ticks);
            // selectedModel stays null until loadAvailableModels resolves, so a message sent
            // before then reaches Ask with modelPreference null. The screen and path values come
            // from the query string on the first load and are replaced by later mz-screen
            // messages. The message handler ignores other origins, other message types and any
            // field that is not a string. For example, a message that carries screen but no facts
            // keeps the earlier facts.
            WriteLiteral(@""">
    let selectedModel = null; // Will be auto-selected
    const chatMessages = document.getElementById('chatMessages');
    const chatInput = document.getElementById('chatInput');
    const sendButton = document.getElementById('sendButton');

    // ── Tela atual (FAB flutuante) — ver _AiDrawer. Query no 1º load + postMessage a cada abertura. ──
    let mzCurrentScreen = (new URLSearchParams(location.search).get('screen')) || '';
    let mzCurrentPath = (new URLSearchParams(location.search).get('path')) || '';
    // ?q= (the dashboard's Mandar pra IA box and chips) is sent as if typed once the models load; not on a tab's
    // first load, which the cleanup above reloads (it was asked twice).
    const mzQ = ('serviceWorker' in navigator && !sessionStorage.getItem('sw_cleaned_v3')) ? '' : (new URLSearchParams(location.search).get('q')) || '';
    let mzScreenFacts = '';
    window.addEventListener('message', function (ev) {
        if (ev.origin !== location.origin) return;
        var d = ev.data;
        if (d && d.type === 'mz-screen') {
            if (typeof d.screen === 'string') mzCurrentScreen = d.screen;
            if (typeof d.path === 'string') mzCurrentPath = d.path;
            if (typeof d.facts === 'string') mzScreenFacts = d.facts;
        }
    });

    // Load available models and auto-select first ");
            // loadAvailableModels takes the id of the first model whose enabled flag is truthy, in
            // the order the server returns them. If no model is enabled, selectedModel stays null.
            // A failed request, a non-OK status or a body that is not a JSON array lands in the
            // catch, which sets the fallback 'flash'. Errors never leave the function, so the
            // .then chained to it at startup runs in every case.
            WriteLiteral(@"enabled
    async function loadAvailableModels() {
        try {
            const response = await fetch('/AiAssistant/GetModels');
            if (!response.ok) throw new Error('Erro ao carregar modelos');

            const models = await response.json();
            const enabledModels = models.filter(m => m.enabled);

            if (enabledModels.length === 0) {
                return;
            }

            // Auto-select first enabled model
            selectedModel = enabledModels[0].id;
        } catch (error) {
            selectedModel = 'flash'; // Fallback
        }
    }

    // Quick questions
    document.addEventListener('click', function(e) {
        const quickQuestion = e.target.closest('.quick-question');
        if (quickQuestion) {
            const questionText = quickQuestion.dataset.question;
            chatInput.value = questionText;
            sendMessage();
        }
    });

    // Auto-resize textarea
    chatInput.addEventListener('input', ");
            // The input handler sets the height to auto before measuring, so scrollHeight reflects
            // the current text and the box can shrink after deletions. A scrollHeight of 220 gives
            // 150px, and 64 gives 64px. Enter without Shift calls preventDefault, so no newline is
            // inserted, and then sends. sendMessage returns early on whitespace-only input and
            // leaves it in place. The welcome block, chips included, is removed on the first send
            // and never returns. The user's row is added before the request, and input and button
            // are disabled until the finally block.
            WriteLiteral(@"function() {
        this.style.height = 'auto';
        this.style.height = Math.min(this.scrollHeight, 150) + 'px';
    });

    // Send on Enter (Shift+Enter for new line)
    chatInput.addEventListener('keydown', function(e) {
        if (e.key === 'Enter' && !e.shiftKey) {
            e.preventDefault();
            sendMessage();
        }
    });

    sendButton.addEventListener('click', sendMessage);



    async function sendMessage() {
        const question = chatInput.value.trim();
        if (!question) return;

        // Clear welcome message if exists
        const welcomeMsg = chatMessages.querySelector('.welcome-message');
        if (welcomeMsg) welcomeMsg.remove();

        // Add user message
        addMessage('user', question);
        chatInput.value = '';
        chatInput.style.height = 'auto';

        // Disable input
        chatInput.disabled = true;
        sendButton.disabled = true;

        // Show loading
        const loadingId = addLoadin");
            // All three tests must hold. 'lançar 50 reais de almoço' opens with no question word,
            // matches lançar and has a 5, so it goes to ParseExpense. 'Qual o impacto de cancelar
            // uma despesa fixa de R$ 200?' matches despesa and has digits, but it opens with qual,
            // so it is question-like and goes only to Ask. The text is lowercased first, so
            // 'Quanto' matches quanto. The loading row's id is kept so the later branches can
            // remove that row.
            WriteLiteral(@"gMessage();

        try {
            const timestamp = new Date().toISOString();
            
            // Detect a LAUNCH command (expense/income/transfer) vs an ANALYTICAL question.
            // Antes: match por substring ('gastos'⊃'gasto') sequestrava perguntas analíticas
            // pro ParseExpense (chamada Gemini extra + risco de redirect indevido).
            // Agora: precisa de (1) NÃO ser pergunta/análise, (2) token de lançamento por
            // word-boundary, e (3) um valor numérico no texto.
            const q = question.toLowerCase().trim();
            // (1) perguntas e análises nunca são lançamento
            const isQuestionLike =
                /^(qual|quais|quanto|quantas|quantos|como|onde|quando|por que|porque|me mostre|mostre|resumo|compare|comparar|an[áa]lise|analise|proje[çc][ãa]o|tend[êe]ncia|m[ée]dia|estou|identifique|otimiz|e se|se eu)\b/.test(q)
                || /\b(economizar|impacto de cancelar|fogem do|incomuns|sazonalidade|padr[ãa]o|dentro do or[ç");
            WriteLiteral(@"c]amento|fixas?|recorrentes|pr[óo]ximos?|vencem|vencimento)\b/.test(q);
            // (2) verbo de ação OU substantivo de lançamento (word-boundary)
            // Inclui tokens de agendamento/recorrência (agendar/mensalidade/assinatura/todo mês/mensal).
            // NÃO inclui 'fixa'/'recorrente' aqui de propósito: esses ficam no guard de pergunta
            // acima ('despesas fixas?' = análise). 'todo mês' etc. não colidem com perguntas.
            const launchToken =
                /\b(lan[çc]ar|paguei|pagar|gastei|comprei|comprar|recebi|receber|ganhei|ganhar|vendi|vender|venda|sal[áa]rio|transferir|transferi|transfer[êe]ncia|despesa|receita|agendar|agendamento|aluguel|mensalidade|assinatura|mensal)\b/.test(q)
                || /todo[s]?\s+(o[s]?\s+)?m[êe](s|ses)\b/.test(q);
            // (3) tem valor numérico
            const hasValue = /\d/.test(q);
            const isLikelyExpenseCommand = !isQuestionLike && launchToken && hasValue;

            console.log(`[${timestamp}] [AI_AS");
            // Only a likely launch command calls ParseExpense. The command field carries the
            // original question, not the lowercased copy. A non-OK response is logged with its
            // body text, and the code falls through to Ask with the loading row still shown.
            WriteLiteral(@"SISTANT] Question:`, question);
            console.log(`[${timestamp}] [AI_ASSISTANT] isLikelyExpenseCommand:`, isLikelyExpenseCommand);

            if (isLikelyExpenseCommand) {
                console.log(`[${timestamp}] [AI_ASSISTANT] Calling /AiAssistant/ParseExpense...`);
                
                // Try to parse as expense command
                const parseResponse = await fetch('/AiAssistant/ParseExpense', {
                    method: 'POST',
                    headers: {
                        'Content-Type': 'application/json'
                    },
                    body: JSON.stringify({
                        command: question
                    })
                });

                console.log(`[${timestamp}] [AI_ASSISTANT] ParseExpense response status:`, parseResponse.status);

                if (parseResponse.ok) {
                    const parseData = await parseResponse.json();
                    console.log(`[${timestamp}] [AI_ASSISTANT] ParseExpense");
            // A parse result counts only when it flags an expense or a transfer and also has a
            // redirectUrl. Either flag without a URL falls through to Ask like any other text.
            // When it counts, the loading row is removed and a markdown confirmation is built:
            // transfer fields when isTransferCommand is set, expense fields otherwise.
            WriteLiteral(@" data:`, parseData);
                    console.log(`[${timestamp}] [AI_ASSISTANT] isExpenseCommand:`, parseData.isExpenseCommand);
                    console.log(`[${timestamp}] [AI_ASSISTANT] isTransferCommand:`, parseData.isTransferCommand);
                    console.log(`[${timestamp}] [AI_ASSISTANT] redirectUrl:`, parseData.redirectUrl);
                    
                    // Handle both expense/revenue commands AND transfer commands
                    if ((parseData.isExpenseCommand || parseData.isTransferCommand) && parseData.redirectUrl) {
                        // Remove loading
                        document.getElementById(loadingId).remove();
                        
                        // Show confirmation message with redirect
                        let confirmMsg = '';
                        
                        if (parseData.isTransferCommand) {
                            confirmMsg = `✅ **Transferência interpretada!**\n\n` +
                              ");
            // Each field line is added only when its value is truthy, so an amount of 0 or an
            // empty name leaves that line out. The date is shown in pt-BR day/month/year form. The
            // final markdown link becomes an anchor in parseMarkdown: a redirectUrl starting with
            // / becomes an internal link, and one starting with http or https opens in a new tab.
            WriteLiteral(@"  `Vou abrir a tela de transferência com os dados:\n\n` +
                                (parseData.valor ? `💰 **Valor:** ${formatBRL(parseData.valor)}\n` : '') +
                                (parseData.contaOrigemNome ? `🏦 **De:** ${parseData.contaOrigemNome}\n` : '') +
                                (parseData.contaDestinoNome ? `🏦 **Para:** ${parseData.contaDestinoNome}\n` : '') +
                                (parseData.data ? `📅 **Data:** ${new Date(parseData.data).toLocaleDateString('pt-BR')}\n` : '') +
                                `\n[Abrir formulário](${parseData.redirectUrl})`;
                        } else {
                            confirmMsg = `✅ **Comando interpretado!**\n\n` +
                                `Vou abrir a tela de ${parseData.tipoMovimentacao === 'S' ? 'despesa' : 'receita'} com os dados:\n\n` +
                                (parseData.valor ? `💰 **Valor:** ${formatBRL(parseData.valor)}\n` : '') +
                                (parseData.descricao ");
            // tipoMovimentacao 'S' labels the screen despesa, and any other value, including a
            // missing one, labels it receita. The installment line appears only when parcelas is
            // above 1, so a single payment adds nothing, and 12 gives '💳 **Parcelas:** 12x'. The
            // subcategory line is indented under the category line.
            WriteLiteral(@"? `📝 **Descrição:** ${parseData.descricao}\n` : '') +
                                (parseData.contaNome ? `🏦 **Conta:** ${parseData.contaNome}\n` : '') +
                                (parseData.categoriaNome ? `🏷️ **Categoria:** ${parseData.categoriaNome}\n` : '') +
                                (parseData.subcategoriaNome ? `   ↳ ${parseData.subcategoriaNome}\n` : '') +
                                (parseData.parcelas && parseData.parcelas > 1 ? `💳 **Parcelas:** ${parseData.parcelas}x\n` : '') +
                                (parseData.data ? `📅 **Data:** ${new Date(parseData.data).toLocaleDateString('pt-BR')}\n` : '') +
                                `\n[Abrir formulário](${parseData.redirectUrl})`;
                        }
                        
                        addMessage('ai', confirmMsg);
                        
                        // Auto-redirect after 2 seconds
                        setTimeout(() => {
                            window.location.href = ");
            // The page moves to redirectUrl 2000 ms after the confirmation appears, and the link
            // lets the user go sooner. The return still passes through finally, which enables the
            // input and button and focuses the input. In the Ask body, JSON.stringify drops
            // properties whose value is undefined, so || undefined turns an empty screen, path or
            // facts string into an absent field rather than "".
            WriteLiteral(@"parseData.redirectUrl;
                        }, 2000);
                        
                        chatInput.disabled = false;
                        sendButton.disabled = false;
                        return;
                    } else {
                        console.log('[AI_ASSISTANT] Not an expense/transfer command or no redirect URL');
                    }
                } else {
                    console.error('[AI_ASSISTANT] ParseExpense failed:', await parseResponse.text());
                }
            }

            // If not an expense command or parsing failed, proceed with normal question
            const response = await fetch('/AiAssistant/Ask', {
                method: 'POST',
                headers: {
                    'Content-Type': 'application/json'
                },
                body: JSON.stringify({
                    question: question,
                    modelPreference: selectedModel,
                    currentScreen: mzCurrentScree");
            // A 403 is handled before the general !response.ok check: the loading row is removed,
            // and the message from the JSON body is shown after a lock icon, or the icon alone if
            // message is empty. Any other non-OK status throws into the catch, which removes the
            // row and shows the generic error. On success, the third argument carries the model
            // name, the token sum (1200 + 300 gives '1500 tokens') and the cost to six decimals
            // (0.0004213 gives 'R$ 0.000421').
            WriteLiteral(@"n || undefined,
                    screenPath: mzCurrentPath || undefined,
                    screenFacts: mzScreenFacts || undefined
                })
            });

            // 403 = the API's paywall (trial over, Premium needed): its message says why.
            if (response.status === 403) { document.getElementById(loadingId).remove(); addMessage('ai', '🔒 ' + ((await response.json()).message || '')); return; }
            if (!response.ok) throw new Error('Erro ao consultar IA');

            const data = await response.json();

            // Remove loading
            document.getElementById(loadingId).remove();

            // Add AI response
            addMessage('ai', data.answer, {
                model: data.modelUsed,
                tokens: `${data.inputTokens + data.outputTokens} tokens`,
                cost: `R$ ${data.estimatedCost.toFixed(6)}`
            });

        } catch (error) {
            document.getElementById(loadingId).remove();
            addMessage('ai', '❌ Desculpe, ocorreu um erro ao processar sua pergunta. Tente novamente.');
        } finally {
            chatInput.disabled = false;
            sendButton.disabled = false;
            chatInput.focus();
        }
    }

    // Simp");
            // escapeHtml turns null or undefined into an empty string and replaces & first. If &
            // ran later, the & inside &lt; and the other entities would be escaped a second time.
            // parseMarkdown escapes the whole text before adding any tags, so the only markup in
            // its result is the a, strong and br elements it builds itself. For links, http and
            // https open in a new tab with rel=noopener, and any other scheme, such as mailto:, is
            // reduced to its label. Everything else is marked data-internal for the click handler
            // below. Tabs and line breaks are stripped from the URL before the scheme test, so a
            // scheme split by a tab is still recognised as one.
            WriteLiteral(@"le markdown parser for links and basic formatting
    function escapeHtml(value) {
        return String(value ?? '')
            .replace(/&/g, '&amp;')
            .replace(/</g, '&lt;')
            .replace(/>/g, '&gt;')
            .replace(/""/g, '&quot;')
            .replace(/'/g, '&#39;');
    }

    function parseMarkdown(text) {
        text = escapeHtml(text);

        // Links externos (http/https) abrem em nova aba; internos (/...) navegam a janela TOPO no drawer.
        text = text.replace(/\[([^\]]+)\]\(([^)]+)\)/g, function (m, label, url) {
            url = (url || '').replace(/[\t\n\r]/g, '').trim();
            if (/^https?:\/\//i.test(url)) {
                return '<a href=""' + url + '"" class=""ai-link"" target=""_blank"" rel=""noopener"">' + label + '</a>';
            }
            if (/^[a-z][a-z0-9+.\-]*:/i.test(url)) {
                return label;
            }
            return '<a href=""' + url + '"" class=""ai-link"" data-internal=""1"">' + label + '</a>';
        });

        // Convert **bold** to <strong>
        text = text.replace(/\*\*([^*]+)\*\*/g, '<strong>$1</strong>');

        // Convert line breaks
        text = text.replace(/\n/g, '<br>');

        return text;
    }

    // Links internos do app: no drawer (iframe), navega a janela TOPO; em tela cheia, navega normal.
    chatMessages.addEventListener('click', function (e) {
        var a = e.target.closes");
            // The click handler acts only on anchors marked data-internal, so external anchors
            // keep their target=_blank behaviour. When the page is inside a frame, window.self
            // differs from window.top and the top window navigates; if that throws, the frame
            // navigates instead. In addMessage, AI text goes through parseMarkdown, while user
            // text is only escaped, so '**x**' typed by the user is shown with its asterisks.
            WriteLiteral(@"t('a.ai-link[data-internal=""1""]');
        if (!a) return;
        e.preventDefault();
        var href = a.getAttribute('href');
        if (!href) return;
        try {
            (window.self !== window.top ? window.top : window).location.href = href;
        } catch (err) {
            window.location.href = href;
        }
    });

    function addMessage(type, content, meta = null) {
        const messageDiv = document.createElement('div');
        messageDiv.className = 'chat-message';
        
        const avatar = type === 'user' ? '👤' : '💰'; // MoneyGenie icon for AI
        const contentClass = type === 'user' ? 'message-content user-message' : 'message-content';
        
        // Parse markdown for AI messages
        const parsedContent = type === 'ai' ? parseMarkdown(content) : escapeHtml(content);

        messageDiv.innerHTML = `
            <div class=""message-avatar ${type}"">
                ${avatar}
            </div>
            <div class=""${contentClass}"">
         ");
            // Each new row is appended at the bottom, and the list is scrolled to its full
            // scrollHeight so the latest row is in view. addLoadingMessage builds the same row
            // shape with three dots and an id made of 'loading-' plus Date.now(). It returns that
            // id so sendMessage can find the row with getElementById and remove it.
            WriteLiteral(@"       ${parsedContent}
            </div>
        `;

        chatMessages.appendChild(messageDiv);
        chatMessages.scrollTop = chatMessages.scrollHeight;
    }

    function addLoadingMessage() {
        const loadingId = 'loading-' + Date.now();
        const loadingDiv = document.createElement('div');
        loadingDiv.id = loadingId;
        loadingDiv.className = 'chat-message';
        loadingDiv.innerHTML = `
            <div class=""message-avatar ai"">💰</div>
            <div class=""message-content"">
                <div class=""loading-indicator"">
                    <div class=""loading-dot""></div>
                    <div class=""loading-dot""></div>
                    <div class=""loading-dot""></div>
                </div>
            </div>
        `;
        chatMessages.appendChild(loadingDiv);
        chatMessages.scrollTop = chatMessages.scrollHeight;
        return loadingId;
    }

    // Show help modal with suggested questions
    function showHelpModal() {");
            // showHelpModal creates a Bootstrap Modal on #helpModal on every call and shows it.
            // useSuggestedQuestion hides the modal only when Bootstrap already holds an instance
            // for it, so a welcome chip clicked before the modal was ever opened skips that step,
            // and sending starts 100 ms later. At startup, once loadAvailableModels settles, a
            // non-empty q parameter is placed in the input and sent, so it uses the model chosen
            // by then.
            WriteLiteral(@"
        const modal = new bootstrap.Modal(document.getElementById('helpModal'));
        modal.show();
    }

    // Use suggested question - AUTO SEND!
    function useSuggestedQuestion(question) {
        // Close modal first
        const modalElement = document.getElementById('helpModal');
        const modalInstance = bootstrap.Modal.getInstance(modalElement);
        if (modalInstance) {
            modalInstance.hide();
        }
        
        // Set question and send immediately
        chatInput.value = question;
        
        // Small delay to ensure modal is closed
        setTimeout(() => {
            sendMessage();
        }, 100);
    }

    // Initialize
    loadAvailableModels().then(() => { if (mzQ) { chatInput.value = mzQ; sendMessage(); } });

    // Auto-open help modal on first visit (onboarding)
    const hasSeenHelp = localStorage.getItem('norsaro_ai_help_seen');
    if (!hasSeenHelp) {
        // Wait a bit for page to fully load
        setTimeout(() => {
            showHelpModal();
            localStorage.");
            // The onboarding flag is written only after the modal opens, 500 ms after the script
            // runs, so leaving the page before that means the modal opens again on the next visit.
            // The flag lives in localStorage, so it applies per browser, not per tab.
            WriteLiteral(@"setItem('norsaro_ai_help_seen', 'true');
        }, 500);
    }
</script>

<!-- Help Modal -->
<div class=""modal fade"" id=""helpModal"" tabindex=""-1"">
    <div class=""modal-dialog modal-lg modal-dialog-scrollable"">
        <div class=""modal-content"">
            <div class=""modal-header bg-primary text-white"">
                <h5 class=""modal-title"">
                    <i class=""bi bi-lightbulb""></i> Perguntas Sugeridas
                </h5>
                <button type=""button"" class=""btn-close btn-close-white"" data-bs-dismiss=""modal""></button>
            </div>
            <div class=""modal-body"">
                <p class=""text-muted mb-3"">
                    <i class=""bi bi-info-circle""></i> Clique em qualquer pergunta para usá-la no chat
                </p>

                <!-- Tabs -->
                <ul class=""nav nav-tabs mb-3"" role=""tablist"">
                    <li class=""nav-item"" role=""presentation"">
                        <button class=""nav-link active"" data-bs-toggle");
            // Each tab button's data-bs-target names the id of the pane it reveals. Only the first
            // button and pane carry the active classes, so the Básico pane is open whenever the
            // modal appears.
            WriteLiteral(@"=""tab"" data-bs-target=""#tab-basico"" type=""button"">
                            📊 Básico
                        </button>
                    </li>
                    <li class=""nav-item"" role=""presentation"">
                        <button class=""nav-link"" data-bs-toggle=""tab"" data-bs-target=""#tab-analise"" type=""button"">
                            📈 Análise
                        </button>
                    </li>
                    <li class=""nav-item"" role=""presentation"">
                        <button class=""nav-link"" data-bs-toggle=""tab"" data-bs-target=""#tab-cartoes"" type=""button"">
                            💳 Cartões
                        </button>
                    </li>
                    <li class=""nav-item"" role=""presentation"">
                        <button class=""nav-link"" data-bs-toggle=""tab"" data-bs-target=""#tab-orcamento"" type=""button"">
                            📋 Orçamento
                        </button>
                    </li>
                    <li ");
            // These list items call the same useSuggestedQuestion as the chips, so a click closes
            // this modal and then sends. 'Gastos com transporte este mês' has no digit, so it goes
            // to Ask without a parse attempt.
            WriteLiteral(@"class=""nav-item"" role=""presentation"">
                        <button class=""nav-link"" data-bs-toggle=""tab"" data-bs-target=""#tab-avancado"" type=""button"">
                            🚀 Avançado
                        </button>
                    </li>
                </ul>

                <!-- Tab Content -->
                <div class=""tab-content"">
                    <!-- Básico -->
                    <div class=""tab-pane fade show active"" id=""tab-basico"">
                        <h6 class=""text-primary mb-2""><i class=""bi bi-receipt""></i> Transações</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Gastos com alimentação nos últimos 3 meses')"">
                                🍔 Gastos com alimentação nos últimos 3 meses
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuest");
            // 'Buscar transações de mercado nos últimos 2 meses' has a digit but contains none of
            // the launch tokens, so it goes only to Ask.
            WriteLiteral(@"ion('Gastos com transporte este mês')"">
                                🚗 Gastos com transporte este mês
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Buscar transações de mercado nos últimos 2 meses')"">
                                🛒 Buscar transações de mercado nos últimos 2 meses
                            </button>
                        </div>

                        <h6 class=""text-info mb-2""><i class=""bi bi-wallet2""></i> Contas e Saldos</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Qual o saldo das minhas contas?')"">
                                💵 Qual o saldo das minhas contas?
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Distribuição de saldo");
            // 'Resumo financeiro do mês passado' opens with resumo, one of the question words, so
            // it is question-like before the other tests are even relevant.
            WriteLiteral(@" entre contas')"">
                                🏦 Distribuição de saldo entre contas
                            </button>
                        </div>
                    </div>

                    <!-- Análise -->
                    <div class=""tab-pane fade"" id=""tab-analise"">
                        <h6 class=""text-success mb-2""><i class=""bi bi-graph-up""></i> Resumos Financeiros</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quanto gastei este mês?')"">
                                💰 Quanto gastei este mês?
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Resumo financeiro do mês passado')"">
                                📈 Resumo financeiro do mês passado
                            </button>
                            <button class=""list-group-item li");
            // 'Quais as categorias com maiores gastos nos últimos 12 meses?' opens with quais, so
            // the 12 does not turn it into a launch command.
            WriteLiteral(@"st-group-item-action"" onclick=""useSuggestedQuestion('Quais as categorias com maiores gastos nos últimos 12 meses?')"">
                                📊 Categorias com maiores gastos no ano
                            </button>
                        </div>

                        <h6 class=""text-warning mb-2""><i class=""bi bi-arrow-left-right""></i> Comparações</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Compare meus gastos deste mês com o mês passado')"">
                                ⚖️ Comparar este mês com o anterior
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Tendência de gastos nos últimos 6 meses')"">
                                📉 Tendência de gastos (6 meses)
                            </button>
                            <button class=""list-group-");
            // 'Média mensal de gastos com alimentação' contains mensal, a launch token, but it
            // opens with média and has no digit, so two of the three tests fail and it goes to
            // Ask.
            WriteLiteral(@"item list-group-item-action"" onclick=""useSuggestedQuestion('Média mensal de gastos com alimentação')"">
                                📊 Média mensal por categoria
                            </button>
                        </div>
                    </div>

                    <!-- Cartões -->
                    <div class=""tab-pane fade"" id=""tab-cartoes"">
                        <h6 class=""text-danger mb-2""><i class=""bi bi-credit-card""></i> Cartões de Crédito</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Resumo dos meus cartões de crédito')"">
                                💳 Resumo dos cartões
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quanto gastei no cartão este mês?')"">
                                💸 Gastos no cartão este mês
                      ");
            // 'Despesas fixas dos próximos 30 dias' has a digit and opens with no question word,
            // but fixas and próximos match the second question pattern, so it goes to Ask. Under
            // word boundaries despesas does not match the token despesa either. 'Quais contas
            // vencem esta semana?' is question-like both by its opening quais and by vencem.
            WriteLiteral(@"      </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Qual cartão uso mais?')"">
                                🎯 Cartão mais utilizado
                            </button>
                        </div>

                        <h6 class=""text-primary mb-2""><i class=""bi bi-calendar-event""></i> Próximos Vencimentos</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quais contas vencem esta semana?')"">
                                📅 Contas que vencem esta semana
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Despesas fixas dos próximos 30 dias')"">
                                🔔 Próximas despesas fixas
                            </button>
                        </div>
                   ");
            // 'Estou dentro do orçamento?' opens with estou and also contains dentro do orçamento,
            // either of which makes it question-like.
            WriteLiteral(@" </div>

                    <!-- Orçamento -->
                    <div class=""tab-pane fade"" id=""tab-orcamento"">
                        <h6 class=""text-success mb-2""><i class=""bi bi-calendar-check""></i> Planejamento</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Estou dentro do orçamento?')"">
                                ✅ Estou dentro do orçamento?
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Como está meu planejamento financeiro?')"">
                                📋 Status do planejamento
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Qual categoria estou gastando mais que o planejado?')"">
                                ⚠️ Categorias acima do orçamento
");
            // 'Total de gastos recorrentes mensais' contains recorrentes, a word from the question
            // pattern. mensais does not match the launch token mensal, because the boundary after
            // mensal is missing.
            WriteLiteral(@"                            </button>
                        </div>

                        <h6 class=""text-warning mb-2""><i class=""bi bi-arrow-repeat""></i> Despesas Fixas</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quais minhas despesas fixas?')"">
                                🔄 Listar despesas fixas
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Total de gastos recorrentes mensais')"">
                                📅 Total de despesas recorrentes
                            </button>
                        </div>
                    </div>

                    <!-- Avançado -->
                    <div class=""tab-pane fade"" id=""tab-avancado"">
                        <h6 class=""text-primary mb-2""><i class=""bi bi-graph-up-arrow""></i> Previsões e Projeções<");
            // 'Projeção de saldo para os próximos 3 meses' opens with projeção, so its 3 is
            // ignored. 'Se eu continuar gastando nesse ritmo...' opens with se eu.
            WriteLiteral(@"/h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Projeção de saldo para os próximos 3 meses')"">
                                🔮 Projeção de saldo futuro
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Se eu continuar gastando nesse ritmo, quando vou ficar sem dinheiro?')"">
                                ⚠️ Quando vou ficar sem dinheiro?
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Baseado no meu histórico, quanto vou gastar em alimentação no próximo mês?')"">
                                📊 Previsão de gastos futuros
                            </button>
                        </div>

                        <h6 class=""text-danger mb-2""><i class=""bi bi-exclamat");
            // 'Identifique despesas que fogem do meu padrão' opens with identifique and also
            // matches fogem do and padrão in the second question pattern.
            WriteLiteral(@"ion-triangle""></i> Detecção de Anomalias</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quais gastos são incomuns este mês?')"">
                                🚨 Detectar gastos incomuns
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Identifique despesas que fogem do meu padrão')"">
                                🔍 Anomalias no padrão de consumo
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Quais categorias tiveram maior variação este ano?')"">
                                📈 Variações por categoria
                            </button>
                        </div>

                        <h6 class=""text-success mb-2""><i class=""bi bi-piggy-bank""></i> Otimizaç");
            // 'Onde posso economizar R$ 500 por mês?' opens with onde and contains economizar, so
            // the 500 never turns it into an entry.
            WriteLiteral(@"ão e Economia</h6>
                        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Onde posso economizar R$ 500 por mês?')"">
                                💰 Sugestões de economia
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Qual categoria tem maior potencial de economia?')"">
                                🎯 Potencial de economia
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Otimizar meu orçamento para economizar mais')"">
                                ⚙️ Otimização de orçamento
                            </button>
                        </div>

                        <h6 class=""text-info mb-2""><i class=""bi bi-bar-chart-line""></i> Padrões de Comportamento</h6>
                ");
            // 'Análise de sazonalidade: em quais meses gasto mais?' opens with análise. 'Padrão de
            // gastos: início vs final do mês' does not open with a question word, but padrão in
            // the second pattern makes it question-like.
            WriteLiteral(@"        <div class=""list-group mb-3"">
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Em qual dia da semana gasto mais?')"">
                                📅 Gastos por dia da semana
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Análise de sazonalidade: em quais meses gasto mais?')"">
                                🌡️ Sazonalidade de gastos
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Padrão de gastos: início vs final do mês')"">
                                📊 Padrão temporal de gastos
                            </button>
                        </div>

                        <h6 class=""text-warning mb-2""><i class=""bi bi-calculator""></i> Simulações ""E se?""</h6>
                        <div class=""list-group mb-3"">
");
            // 'E se eu reduzir 20% dos gastos com alimentação?' and 'E se minha renda aumentar
            // 15%?' open with e se, and the third item opens with qual. All three carry digits,
            // yet none of them reaches ParseExpense.
            WriteLiteral(@"                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('E se eu reduzir 20% dos gastos com alimentação?')"">
                                🔄 Simular redução de despesas
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('E se minha renda aumentar 15%?')"">
                                📈 Simular aumento de renda
                            </button>
                            <button class=""list-group-item list-group-item-action"" onclick=""useSuggestedQuestion('Qual o impacto de cancelar uma despesa fixa de R$ 200?')"">
                                💡 Impacto de mudanças
                            </button>
                        </div>
                    </div>
                </div>

                <div class=""alert alert-info mb-0 mt-3"">
                    <i class=""bi bi-magic""></i> <strong>Dica:</strong> Você pode fazer perg");
            // Closes the modal markup. The script tag that follows is built through a tag helper
            // so that its src can go through ~/ resolution.
            WriteLiteral("untas em linguagem natural! O assistente entende contexto e pode combinar diferentes critérios de busca.\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<!-- External JS to bypass service worker cache -->\r\n");
            // Begin opens a tag helper scope for a script element written with start and end tags.
            // The string argument identifies this scope, and the empty lambda means the element
            // has no child content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "88206b4a589028dda1f5ea2f5c7079991320bc249573a36882b2c66e5e50a5ac54839", async() => {
            }
            );
            // UrlResolutionTagHelper rewrites attributes such as src that begin with ~/ into paths
            // under the app's base path. For example, '~/js/x.js' becomes '/js/x.js' at the site
            // root, or '/app/js/x.js' when the app is mounted at /app.
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
            // Adding the helper to this context is what makes RunAsync invoke it for this element.
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            // The src attribute is assembled from the number of parts given here, two, joined in
            // the order they are added.
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "src", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The first part is the fixed script path ending in ?v=, marked as literal text.
            AddHtmlAttributeValue("", 48203, "~/js/ai-assistant-transfer-v2.js?v=", 48203, 35, true);
// The second part is the current UTC tick count, marked as a value. Before resolution the src
// therefore reads as the script path and ?v= followed by the ticks, and it differs on every
// render.
AddHtmlAttributeValue("", 48238, DateTime.UtcNow.Ticks, 48238, 22, false);
            // Closes the attribute so the assembled src is attached to the context before the
            // helpers run.
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // Runs the helpers added to the context; the ~/ prefix in src is resolved at this
            // point.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper has set the content, the element's own child content, empty here, is
            // rendered into the output.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished script element, with its resolved src, into the page.
            Write(__tagHelperExecutionContext.Output);
            // End pops this element's scope and returns the enclosing context, so the field no
            // longer refers to the finished script element.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // A trailing line break after the script tag ends the page output.
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled from the request's services when the page is
        /// activated, before ExecuteAsync runs. Edition comes from whatever IEditionService is
        /// registered.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        /// <summary>
        /// ModelExpressionProvider builds the model expressions that tag helpers use when bound to
        /// model properties.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Url builds links and content paths for the current request's routes.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// Component invokes view components by name from within the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Json serializes values for embedding in the page's markup.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html is the HTML helper bound to this page's dynamic model; it provides encoding,
        /// partial views and form helpers.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
