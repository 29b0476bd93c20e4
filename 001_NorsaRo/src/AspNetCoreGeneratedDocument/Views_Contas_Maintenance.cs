/*
 * Renders the advanced maintenance page for one account from a ContaViewModel. The page has a
 * breadcrumb, an account summary, an Open Finance link panel, a danger zone for deleting the
 * account's transactions, and confirmation and result dialogs. ExecuteAsync writes markup in page
 * order, mixing literal HTML with encoded model values, and branches once on whether the account
 * has an external account ID to show either linked details or a link form. A hidden form holds the
 * antiforgery token that the Scripts section later reads for the delete POST. The script enables
 * that POST only after a typed name match plus a checkbox, and sends PUT requests to /api/Contas
 * for linking and disconnecting. The private WriteAttribute helper drops any attribute whose value
 * is null.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Razor.Hosting;
    using NorsaRo.Web.Models.ViewModels;

    /// <summary>
    /// The identifier ties this class to the Contas/Maintenance view path, so the view engine can
    /// find it by that path.
    /// </summary>
    [RazorCompiledItemMetadata("Identifier", "/Views/Contas/Maintenance.cshtml")]
    internal sealed class Views_Contas_Maintenance : RazorPage<ContaViewModel>
    {
        /// <summary>
        /// Set by the framework before ExecuteAsync runs; the breadcrumb and back links get their
        /// URLs from its Action calls, while the script further down builds its request paths by
        /// hand.
        /// </summary>
        [RazorInject]
        public IUrlHelper Url { get; private set; }

        /// <summary>
        /// Typed to the page model, but used here only to emit the antiforgery hidden input.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<ContaViewModel> Html { get; private set; }

        /// <summary>
        /// All output is written synchronously, in page order, and a completed task is returned;
        /// the Scripts section is only registered during this call, and the layout decides where it
        /// lands.
        /// </summary>
        public override Task ExecuteAsync()
        {
            // Set before any output, because the layout renders after this body and reads the
            // title from ViewData.
            ViewData["Title"] = "Manutenção Avançada";

            WriteLiteral("""

<div class="container py-4">
    <div class="row justify-content-center">
        <div class="col-md-10">
            <!-- Breadcrumb -->
            <nav aria-label="breadcrumb" class="mb-3">
                <ol class="breadcrumb">
                    <li class="breadcrumb-item"><a
""");
            // Url.Action("Index") resolves against the current controller; if it yields null, the
            // helper below drops href and the breadcrumb link has no target.
            WriteAttribute("href", Url.Action("Index"));
            WriteLiteral(">Contas</a></li>\r\n                    <li class=\"breadcrumb-item\"><a");
            // The Edit link passes ContaId as the route value id; the footer back button builds
            // the same URL, so changing the Edit route affects both.
            WriteAttribute("href", Url.Action("Edit", new { id = Model.ContaId }));
            WriteLiteral(">");
            // Write HTML-encodes the account name, so a < or & in it shows as text rather than
            // becoming markup.
            Write(Model.ContaDes);
            WriteLiteral("""
</a></li>
                    <li class="breadcrumb-item active" aria-current="page">Manutenção Avançada</li>
                </ol>
            </nav>

            <!-- Hidden form for antiforgery token -->
            <form id="hiddenForm" style="display:none;">
                
""");
            // Emits a hidden input named __RequestVerificationToken; the form is never submitted
            // and exists only so the script can read that token by selector and send it in the
            // delete request header.
            Write(Html.AntiForgeryToken());
            WriteLiteral("""

            </form>

            <!-- Header -->
            <div class="card mb-4">
                <div class="card-header bg-warning text-dark">
                    <h4 class="mb-0">
                        <i class="bi bi-gear-fill me-2"></i>Manutenção Avançada
                    </h4>
                </div>
                <div class="card-body">
                    <h5 class="fw-bold">
""");
            Write(Model.ContaDes);
            WriteLiteral("</h5>\r\n                    <p class=\"text-muted mb-0\">\r\n                        <i class=\"bi bi-bank me-2\"></i>Tipo: ");
            // Type and ID are written as encoded text; the same ContaId is handed to the script
            // later as contaId.
            Write(Model.ContaTipo);
            WriteLiteral("\r\n                        <span class=\"ms-3\"><i class=\"bi bi-hash me-2\"></i>ID: ");
            Write(Model.ContaId);
            WriteLiteral("""
</span>
                    </p>
                </div>
            </div>

            <!-- Open Finance (Pluggy) Section -->
            <div class="card mb-4 border-0 shadow-sm">
                <div class="card-header border-0 text-white" style="background: linear-gradient(135deg, #22c55e 0%, #16a34a 100%);">
                    <h5 class="mb-0 fw-bold">
                        <i class="bi bi-link-45deg me-2"></i>Open Finance (Pluggy)
                    </h5>
                </div>
                <div class="card-body">

""");
            // Null and empty both count as unlinked. Only the linked branch renders
            // btnDisconnectPluggy. Both branches render an input with id pluggyAccountId and a
            // button with id btnSavePluggyId, so one script handler serves both editing a link and
            // first-time linking.
            if (!string.IsNullOrEmpty(Model.ContaPluggyId))
            {
                WriteLiteral("""
                        <div class="row g-3">
                            <div class="col-md-6">
                                <label class="form-label fw-semibold small text-uppercase" style="letter-spacing: 0.5px;">
                                    <i class="bi bi-fingerprint me-1 text-success"></i>Account ID Pluggy
                                </label>
                                <div class="input-group">
                                    <input type="text" class="form-control" id="pluggyAccountId"
""");
                // The box is prefilled but editable; the save button sends its trimmed contents as
                // the new account ID.
                WriteAttribute("value", Model.ContaPluggyId);
                WriteLiteral("""
 />
                                    <button class="btn btn-outline-success" type="button" id="btnSavePluggyId" title="Salvar">
                                        <i class="bi bi-check-lg"></i>
                                    </button>
                                </div>
                            </div>
                            <div class="col-md-6">
                                <label class="form-label fw-semibold small text-uppercase" style="letter-spacing: 0.5px;">
                                    <i class="bi bi-box-arrow-in-right me-1 text-info"></i>Item ID
                                </label>
                                <input type="text" class="form-control" id="pluggyItemId"
""");
                // If the item ID is null, the helper omits the value attribute and the read-only
                // box shows empty.
                WriteAttribute("value", Model.ContaPluggyItemId);
                WriteLiteral("""
 readonly
                                       style="background: #f8f9fa;" />
                            </div>
                            <div class="col-md-6">
                                <label class="form-label fw-semibold small text-uppercase" style="letter-spacing: 0.5px;">
                                    <i class="bi bi-clock me-1 text-primary"></i>Última Atualização
                                </label>
                                <input type="text" class="form-control" readonly
""");
                // A null timestamp shows "Nunca". Otherwise the time is printed as two-digit day
                // and month, four-digit year and a 24-hour clock, with the slashes taken from the
                // current culture's date separator.
                WriteAttribute("value", Model.ContaPluggyUltimaAtualizacao?.ToString("dd/MM/yyyy HH:mm") ?? "Nunca");
                WriteLiteral("""

                                       style="background: #f8f9fa;" />
                            </div>
                            <div class="col-md-6">
                                <label class="form-label fw-semibold small text-uppercase" style="letter-spacing: 0.5px;">
                                    <i class="bi bi-activity me-1 text-warning"></i>Status Sincronização
                                </label>
                                <div>

""");
                // A null status is treated as 0 and falls to the default arm, as does any value
                // other than 1 or 2; for example, status 2 gives bg-warning.
                var statusClass = (Model.ContaPluggySts ?? 0) switch
                {
                    1 => "bg-success",
                    2 => "bg-warning",
                    _ => "bg-secondary"
                };
                // Uses the same cases as statusClass so the badge color and label always agree;
                // status 2 gives "Erro", and null or 0 gives "Inativo".
                var statusText = (Model.ContaPluggySts ?? 0) switch
                {
                    1 => "Ativo",
                    2 => "Erro",
                    _ => "Inativo"
                };
                WriteLiteral("                                    <span");
                // The class string is built by concatenation and is never null, so this attribute
                // is always written; for status 1 it becomes "badge bg-success px-3 py-2 fs-6".
                WriteAttribute("class", "badge " + statusClass + " px-3 py-2 fs-6");
                WriteLiteral(">\r\n                                        <i class=\"bi bi-circle-fill me-1\" style=\"font-size: 0.5rem;\"></i>");
                // The label is HTML-encoded like any other Write value.
                Write(statusText);
                WriteLiteral("""

                                    </span>
                                </div>
                            </div>
                        </div>
                        <hr class="my-3" />
                        <div class="d-flex gap-2">
                            <button type="button" class="btn btn-outline-danger btn-sm" id="btnDisconnectPluggy">
                                <i class="bi bi-x-circle me-1"></i>Desconectar Conta Pluggy
                            </button>
                        </div>

""");
            }
            else
            {
                // The unlinked branch has no read-only fields and no disconnect button; its input
                // starts empty, so clicking Vincular without typing only raises the script's alert
                // and sends no request.
                WriteLiteral("""
                        <div class="text-center py-4">
                            <i class="bi bi-plug text-muted" style="font-size: 3rem;"></i>
                            <p class="text-muted mt-2 mb-3">Esta conta não está vinculada ao Open Finance.</p>
                            <div class="mb-3" style="max-width: 400px; margin: 0 auto;">
                                <label class="form-label fw-semibold small">Vincular Account ID Pluggy:</label>
                                <div class="input-group">
                                    <input type="text" class="form-control" id="pluggyAccountId" placeholder="Ex: acc_abc123..." />
                                    <button class="btn btn-success" type="button" id="btnSavePluggyId">
                                        <i class="bi bi-link-45deg me-1"></i>Vincular
                                    </button>
                                </div>
                            </div>
                        </div>

""");
            }

            // The Apagar Tudo button opens the confirmation dialog through Bootstrap data
            // attributes alone; the delete request is sent only from the dialog's confirm button.
            WriteLiteral("""
                </div>
            </div>

            <!-- Danger Zone -->
            <div class="card border-danger">
                <div class="card-header bg-danger text-white">
                    <h5 class="mb-0">
                        <i class="bi bi-exclamation-triangle-fill me-2"></i>Zona de Perigo
                    </h5>
                </div>
                <div class="card-body">
                    <div class="alert alert-danger border-0 mb-4">
                        <h6 class="fw-bold mb-2">
                            <i class="bi bi-shield-exclamation me-2"></i>ATENÇÃO: Operações Irreversíveis
                        </h6>
                        <p class="mb-0 small">
                            As operações nesta seção são <strong>permanentes e não podem ser desfeitas</strong>. 
                            Todos os dados excluídos serão marcados como deletados logicamente e não aparecerão mais no sistema.
                        </p>
                    </div>

                    <!-- Delete All Transactions -->
                    <div class="p-4 border rounded-3 bg-light">
                        <div class="d-flex justify-content-between align-items-start mb-3">
                            <div>
                                <h6 class="fw-bold text-danger mb-2">
                                    <i class="bi bi-trash3-fill me-2"></i>Apagar Todas as Despesas e Movimentações
                                </h6>
                                <p class="text-muted mb-2 small">
                                    Esta ação irá excluir <strong>logicamente</strong> todos os dados relacionados a esta conta:
                                </p>
                                <ul class="small text-muted mb-0">
                                    <li><strong>Movimentações</strong> (receitas, despesas e transferências)</li>
                                    <li><strong>Despesas Fixas</strong> (recorrentes)</li>
                                    <li><strong>Faturas de Cartão de Crédito</strong> (se aplicável)</li>
                                    <li><strong>Parcelas</strong> associadas às movimentações</li>
                                </ul>
                            </div>
                            <button type="button" 
                                    class="btn btn-danger btn-lg" 
                                    data-bs-toggle="modal" 
                                    data-bs-target="#confirmDeleteAllModal">
                                <i class="bi bi-trash3-fill me-2"></i>Apagar Tudo
                            </button>
                        </div>
                        
                        <div class="alert alert-warning border-0 mb-0 mt-3">
                            <i class="bi bi-info-circle-fill me-2"></i>
                            <strong>Importante:</strong> A conta em si <strong>não será excluída</strong>, apenas os dados de movimentações. 
                            O saldo da conta será mantido.
                        </div>
                    </div>
                </div>
                <div class="card-footer bg-light">
                    <a
""");
            // Same Edit URL as the breadcrumb, built again here for the footer back button.
            WriteAttribute("href", Url.Action("Edit", new { id = Model.ContaId }));
            WriteLiteral("""
 class="btn btn-secondary">
                        <i class="bi bi-arrow-left me-2"></i>Voltar para Edição
                    </a>
                </div>
            </div>
        </div>
    </div>
</div>

<!-- Confirmation Modal -->
<div class="modal fade" id="confirmDeleteAllModal" tabindex="-1" aria-hidden="true">
    <div class="modal-dialog modal-dialog-centered">
        <div class="modal-content border-0 shadow-lg" style="border-radius: 16px;">
            <div class="modal-header bg-danger text-white border-0">
                <h5 class="modal-title fw-bold">
                    <i class="bi bi-exclamation-octagon-fill me-2"></i>Confirmação Necessária
                </h5>
                <button type="button" class="btn-close btn-close-white" data-bs-dismiss="modal" aria-label="Close"></button>
            </div>
            <div class="modal-body p-4">
                <div class="text-center mb-4">
                    <i class="bi bi-exclamation-triangle-fill text-danger" style="font-size: 4rem;"></i>
                </div>
                
                <h6 class="fw-bold text-center mb-3">Você está prestes a apagar TODOS os dados desta conta!</h6>
                
                <div class="alert alert-danger border-0">
                    <p class="mb-2"><strong>Serão excluídos:</strong></p>
                    <ul class="mb-0 small">
                        <li>Todas as movimentações (receitas, despesas, transferências)</li>
                        <li>Todas as despesas fixas</li>
                        <li>Todas as faturas de cartão de crédito</li>
                        <li>Todas as parcelas</li>
                    </ul>
                </div>

                <div class="alert alert-warning border-0 mb-3">
                    <i class="bi bi-shield-exclamation me-2"></i>
                    <strong>Esta ação NÃO pode ser desfeita!</strong>
                </div>

                <p class="mb-3">Para confirmar, digite o nome da conta abaixo:</p>
                <div class="mb-3">
                    <label class="form-label fw-bold">Nome da Conta: <span class="text-danger">
""");
            // The name is shown here HTML-encoded so the user sees the exact text to type; the
            // script compares against a JavaScript-encoded copy of the same value, and both decode
            // to the same characters in the browser.
            Write(Model.ContaDes);
            WriteLiteral("""
</span></label>
                    <input type="text" 
                           id="confirmAccountName" 
                           class="form-control" 
                           placeholder="Digite o nome exato da conta"
                           autocomplete="off" />
                    <small class="text-muted">Digite exatamente: <strong>
""");
            Write(Model.ContaDes);
            // The confirm button starts disabled in the markup, and only validateConfirmation in
            // the script enables it.
            WriteLiteral("""
</strong></small>
                </div>

                <div class="form-check mb-3">
                    <input class="form-check-input" type="checkbox" id="confirmUnderstand">
                    <label class="form-check-label fw-bold" for="confirmUnderstand">
                        Eu entendo que esta ação é irreversível e não pode ser desfeita
                    </label>
                </div>
            </div>
            <div class="modal-footer border-0 bg-light">
                <button type="button" class="btn btn-secondary" data-bs-dismiss="modal">Cancelar</button>
                <button type="button" 
                        class="btn btn-danger" 
                        id="btnConfirmDeleteAll"
                        disabled>
                    <i class="bi bi-trash3-fill me-2"></i>Confirmar Exclusão Permanente
                </button>
            </div>
        </div>
    </div>
</div>

<!-- Success/Error Modal -->
<div class="modal fade" id="resultModal" tabindex="-1" aria-hidden="true">
    <div class="modal-dialog modal-dialog-centered">
        <div class="modal-content border-0 shadow-lg rounded-4">
            <div class="modal-header border-0 pb-0">
                <button type="button" class="btn-close" data-bs-dismiss="modal" aria-label="Close"></button>
            </div>
            <div class="modal-body p-4 text-center">
                <div class="mb-3" id="resultIcon"></div>
                <h5 class="fw-bold mb-2" id="resultTitle"></h5>
                <p class="text-muted mb-0" id="resultMessage"></p>
            </div>
            <div class="modal-footer border-0 justify-content-center pb-4">
                <button type="button" class="btn btn-primary rounded-3 px-4" data-bs-dismiss="modal">OK</button>
            </div>
        </div>
    </div>
</div>

<style>
    /* ── Dark mode ── */
    [data-bs-theme="dark"] .form-control[readonly] { background: #20242f !important; color: #8b97a8 !important; border-color: rgba(255,255,255,.1) !important; }
    [data-bs-theme="dark"] .p-4.border.rounded-3.bg-light { background: #1b1e27 !important; border-color: rgba(255,255,255,.1) !important; }
    [data-bs-theme="dark"] .card-footer.bg-light { background: #20242f !important; border-top-color: rgba(255,255,255,.08) !important; }
    [data-bs-theme="dark"] .modal-footer.bg-light { background: #20242f !important; }
</style>


""");

            // The section body is a callback that the layout runs when it renders the Scripts
            // section; the script uses $ and bootstrap.Modal, so both must already be loaded at
            // that point in the layout.
            DefineSection("Scripts", () =>
            {
                WriteLiteral("""

    <script>
        $(document).ready(function () {
            const expectedAccountName = '
""");
                // Encoded for a single-quoted JavaScript string and written with WriteLiteral, so
                // it is not HTML-encoded a second time; Write would turn & into &amp; and the
                // typed name would never match. A null name becomes an empty string.
                WriteLiteral(JavaScriptEncoder.Default.Encode(Model.ContaDes ?? string.Empty));
                // ContaId is inserted unquoted, so the script receives its text form as a bare
                // expression and uses it to build both request URLs.
                WriteLiteral("';\r\n            const contaId = ");
                Write(Model.ContaId);
                // validateConfirmation enables delete only when the trimmed typed name equals the
                // expected name exactly and the checkbox is ticked. On click the button is
                // disabled at once so a second click cannot post again. The response counts fall
                // back to 0 when missing. On error the server's JSON message is shown if present,
                // otherwise a generic text. Both paths hide the dialog; its hidden.bs.modal
                // handler then fires after the re-enable, clears the inputs and runs
                // validateConfirmation again, so the button ends up disabled.
                WriteLiteral("""
;

            // Enable/disable confirm button based on validation
            function validateConfirmation() {
                const accountNameMatch = $('#confirmAccountName').val().trim() === expectedAccountName;
                const checkboxChecked = $('#confirmUnderstand').is(':checked');
                
                $('#btnConfirmDeleteAll').prop('disabled', !(accountNameMatch && checkboxChecked));
            }

            $('#confirmAccountName, #confirmUnderstand').on('input change', validateConfirmation);

            // Handle confirmation
            $('#btnConfirmDeleteAll').on('click', function () {
                const btn = $(this);
                btn.prop('disabled', true)
                   .html('<span class="spinner-border spinner-border-sm me-2"></span>Processando...');

                // Get antiforgery token
                const token = $('input[name="__RequestVerificationToken"]').val();
                
                $.ajax({
                    url: `/Contas/DeleteAllTransactions/${contaId}`,
                    type: 'POST',
                    headers: {
                        'RequestVerificationToken': token
                    },
                    beforeSend: function(xhr) {
                        xhr.setRequestHeader('RequestVerificationToken', token);
                    },
                    success: function (response) {
                        $('#confirmDeleteAllModal').modal('hide');
                        
                        $('#resultIcon').html('<i class="bi bi-check-circle-fill text-success" style="font-size: 3rem;"></i>');
                        $('#resultTitle').text('Exclusão Concluída');
                        $('#resultMessage').html(
                            `Todos os dados foram excluídos com sucesso.<br><br>` +
                            `<strong>Itens excluídos:</strong><br>` +
                            `• ${response.movimentacoesCount || 0} movimentações<br>` +
                            `• ${response.despesasFixasCount || 0} despesas fixas<br>` +
                            `• ${response.faturasCount || 0} faturas`
                        );
                        
                        const resultModal = new bootstrap.Modal(document.getElementById('resultModal'));
                        resultModal.show();

                        // Reset form
                        $('#confirmAccountName').val('');
                        $('#confirmUnderstand').prop('checked', false);
                        btn.prop('disabled', false)
                           .html('<i class="bi bi-trash3-fill me-2"></i>Confirmar Exclusão Permanente');
                    },
                    error: function (xhr) {
                        $('#confirmDeleteAllModal').modal('hide');
                        
                        const errorMsg = xhr.responseJSON?.message || 'Erro ao processar a exclusão.';
                        
                        $('#resultIcon').html('<i class="bi bi-x-circle-fill text-danger" style="font-size: 3rem;"></i>');
                        $('#resultTitle').text('Erro');
                        $('#resultMessage').text(errorMsg);
                        
                        const resultModal = new bootstrap.Modal(document.getElementById('resultModal'));
                        resultModal.show();

                        btn.prop('disabled', false)
                           .html('<i class="bi bi-trash3-fill me-2"></i>Confirmar Exclusão Permanente');
                    }
                });
            });

            // Reset validation when modal is closed
            $('#confirmDeleteAllModal').on('hidden.bs.modal', function () {
                $('#confirmAccountName').val('');
                $('#confirmUnderstand').prop('checked', false);
                validateConfirmation();
            });

            // === PLUGGY ACCOUNT MANAGEMENT ===
            const btnSavePluggy = document.getElementById('btnSavePluggyId');
            if (btnSavePluggy) {
                btnSavePluggy.addEventListener('click', async function() {
                    const pluggyId = document.getElementById('pluggyAccountId').value.trim();
                    if (!pluggyId) {
                        alert('Digite o Account ID Pluggy');
                        return;
                    }

                    this.disabled = true;
                    this.innerHTML = '<span class="spinner-border spinner-border-sm"></span>';

                    try {
                        const response = await fetch(`/api/Contas/${contaId}`, {
                            method: 'PUT',
                            headers: { 'Content-Type': 'application/json' },
                            body: JSON.stringify({
                                contaId: contaId,
                                contaPluggyId: pluggyId
                            })
                        });

                        if (response.ok) {
                            location.reload();
                        } else {
                            alert('Erro ao salvar. Verifique o ID e tente novamente.');
                            this.disabled = false;
                            this.innerHTML = '<i class="bi bi-check-lg"></i>';
                        }
                    } catch (err) {
                        alert('Erro de comunicação: ' + err.message);
                        this.disabled = false;
                        this.innerHTML = '<i class="bi bi-check-lg"></i>';
                    }
                });
            }

            const btnDisconnect = document.getElementById('btnDisconnectPluggy');
            if (btnDisconnect) {
                btnDisconnect.addEventListener('click', async function() {
                    if (!confirm('Tem certeza que deseja desconectar esta conta do Open Finance? As transações já importadas serão mantidas.')) return;

                    this.disabled = true;
                    this.innerHTML = '<span class="spinner-border spinner-border-sm me-1"></span>Desconectando...';

                    try {
                        const response = await fetch(`/api/Contas/${contaId}`, {
                            method: 'PUT',
                            headers: { 'Content-Type': 'application/json' },
                            body: JSON.stringify({
                                contaId: contaId,
                                contaPluggyId: null,
                                contaPluggyItemId: null,
                                contaPluggySts: null
                            })
                        });

                        if (response.ok) {
                            location.reload();
                        } else {
                            alert('Erro ao desconectar.');
                            this.disabled = false;
                            this.innerHTML = '<i class="bi bi-x-circle me-1"></i>Desconectar Conta Pluggy';
                        }
                    } catch (err) {
                        alert('Erro: ' + err.message);
                        this.disabled = false;
                        this.innerHTML = '<i class="bi bi-x-circle me-1"></i>Desconectar Conta Pluggy';
                    }
                });
            }
        });
    </script>

""");
                // The section callback writes everything synchronously, so it returns an
                // already-completed task.
                return Task.CompletedTask;
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes ` name="value"` with a leading space, because the literals before each call end
        /// right after a tag name or attribute, as in "&lt;a" followed by ` href="..."`.
        /// </summary>
        private void WriteAttribute(string name, object value)
        {
            // Only null skips the attribute: an empty string still writes name="", while null
            // leaves no attribute at all.
            if (value == null)
            {
                return;
            }

            WriteLiteral(" " + name + "=\"");
            // Write HTML-encodes the value, so a double quote inside it becomes an entity and
            // cannot end the attribute early.
            Write(value);
            // Closes the quote opened at the start of the helper; the caller's next literal
            // continues the tag with " />", ">" or another attribute.
            WriteLiteral("\"");
        }
    }
}
#pragma warning restore 1591
