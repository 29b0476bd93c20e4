// Notificações do navegador na página de Alertas (carregado em toda edição; window.mzPush vem de
// firebase-notifications.js, que só a nuvem carrega). No primeiro clique na página pede a permissão
// de notificar; concedida, registra o aparelho para o push.
(function () {
    if (!('Notification' in window) || Notification.permission !== 'default') return;
    document.addEventListener('click', function () {
        Notification.requestPermission().then(function (p) {
            if (p === 'granted' && window.mzPush) window.mzPush.registrar();
        });
    }, { once: true });
})();
