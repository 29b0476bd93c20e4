// Push da página de Alertas na edição em nuvem (a página o carrega como módulo, antes de
// alertas-push-init.js agir). registrar() registra o service worker do site (/sw.js);
// salvarToken(token) guarda na conta o token de push do aparelho pela rota da Web
// /api/alertas/fcm-token ({ fcmToken }). O token vem do Firebase Messaging do projeto, que não é servido aqui.
window.mzPush = {
    registrar: () => 'serviceWorker' in navigator ? navigator.serviceWorker.register('/sw.js') : Promise.resolve(null),
    salvarToken: token => fetch('/api/alertas/fcm-token', {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ fcmToken: token })
    }).then(r => r.ok)
};
