// Scripts do site: ativa os tooltips do Bootstrap presentes na página.
document.addEventListener('DOMContentLoaded', function () {
    if (window.bootstrap && bootstrap.Tooltip) {
        document.querySelectorAll('[data-bs-toggle="tooltip"]').forEach(function (el) {
            bootstrap.Tooltip.getOrCreateInstance(el);
        });
    }
});

// Escreve num elemento .money-value (pelo id) o valor já formatado pela tela, ex.:
// updateMoneyValue('kSaldo', '+R$ 1.200') no Calendário V2.
window.updateMoneyValue = function (id, texto) {
    var el = document.getElementById(id);
    if (el) el.textContent = texto;
};

// Formata um número como moeda brasileira, ex.: formatBRL(45.9) → 'R$ 45,90' (confirmação do Assistente IA).
window.formatBRL = function (valor) {
    return Number(valor).toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
};

// Abre o Lançamento rápido (/Movimentacoes/Arcade), ex.: o botão "Lançar" do Painel V2.
window.mzOpenArcade = function () { window.location.href = '/Movimentacoes/Arcade'; };

// Formata um número com duas casas no padrão brasileiro, sem o símbolo, ex.: formatNumberBR(1234.5) → '1.234,50' (CSV das Despesas fixas).
window.formatNumberBR = function (valor) {
    return Number(valor).toLocaleString('pt-BR', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
};

// Mensagens da casca do desktop (o menu nativo, em 002_Desktop/src/Program.cs): "mz-navegar:/rota" abre a rota e
// "mz-script:nome" chama a rotina window[nome] da página.
if (window.external && window.external.receiveMessage) {
    window.external.receiveMessage(function (m) {
        if (m.indexOf('mz-navegar:') === 0) window.location.href = m.substring(11);
        else if (m.indexOf('mz-script:') === 0 && window[m.substring(10)]) window[m.substring(10)]();
    });
}
