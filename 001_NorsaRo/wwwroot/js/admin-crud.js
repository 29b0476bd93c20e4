// adminCrud(formId, acoes): cadastro simples das tabelas do admin.
// Os campos do formulário têm o nome das propriedades do DTO; "Salvar" envia JSON por POST
// (novo) ou PUT (quando o campo de id está preenchido) para as ações do AdminController.
// Botões [data-editar='{json}'] preenchem o formulário; [data-excluir=id] apagam o item
// (com várias tabelas na página, data-form diz de qual formulário o botão é).
function adminCrud(formId, acoes) {
    var form = document.getElementById(formId);
    if (!form) return;
    var idCampo = form.elements[acoes.id];

    function valorDe(el) {
        if (el.type === 'checkbox') return el.checked;
        if (el.value === '') return null;
        if (el.type === 'number') return Number(el.value);
        return el.value;
    }

    form.addEventListener('submit', async function (e) {
        e.preventDefault();
        var dados = {};
        Array.prototype.forEach.call(form.elements, function (el) {
            if (el.name) dados[el.name] = valorDe(el);
        });
        var id = idCampo && idCampo.value;
        if (!id && idCampo) delete dados[acoes.id];
        var r = await fetch(id ? acoes.atualizar + '/' + id : acoes.criar, {
            method: id ? 'PUT' : 'POST',
            credentials: 'same-origin',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify(dados)
        });
        if (r.ok) location.reload();
        else alert('Erro ao salvar: ' + (await r.text()));
    });

    form.addEventListener('reset', function () { if (idCampo) idCampo.value = ''; });

    function meus(sel) {
        return Array.prototype.filter.call(document.querySelectorAll(sel), function (b) {
            return !b.hasAttribute('data-form') || b.getAttribute('data-form') === formId;
        });
    }

    meus('[data-editar]').forEach(function (btn) {
        btn.addEventListener('click', function () {
            var item = JSON.parse(btn.getAttribute('data-editar'));
            Object.keys(item).forEach(function (k) {
                var el = Array.prototype.find.call(form.elements, function (x) { return x.name && x.name.toLowerCase() === k.toLowerCase(); });
                if (!el) return;
                if (el.type === 'checkbox') el.checked = !!item[k];
                else el.value = item[k] == null ? '' : item[k];
            });
            form.scrollIntoView({ behavior: 'smooth' });
        });
    });

    meus('[data-excluir]').forEach(function (btn) {
        btn.addEventListener('click', async function () {
            if (!confirm('Excluir este item?')) return;
            var r = await fetch(acoes.excluir + '/' + btn.getAttribute('data-excluir'), { method: 'DELETE', credentials: 'same-origin' });
            if (r.ok) location.reload();
            else alert('Erro ao excluir: ' + (await r.text()));
        });
    });
}
