// Botão "Transferência" do assistente de IA (AiAssistant/Index): aparece quando o usuário tem duas
// contas ou mais e manda ao assistente um pedido de transferência entre as duas primeiras.
(function () {
    var botao = document.getElementById('transferButton');
    if (!botao) return;
    fetch('/Contas/GetContas').then(function (r) { return r.ok ? r.json() : []; }).then(function (contas) {
        if (contas.length < 2) return;
        botao.style.display = '';
        botao.onclick = function () {
            useSuggestedQuestion('transferir 100 reais da ' + contas[0].contaDes + ' para ' + contas[1].contaDes);
        };
    });
})();
