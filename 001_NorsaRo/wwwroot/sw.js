// Service worker do site. Versão: __BUILD_VERSION__ (trocada a cada build por Program.cs).
// Não guarda nada em cache: só assume o controle das páginas.
self.addEventListener('install', function () { self.skipWaiting(); });
self.addEventListener('activate', function (event) { event.waitUntil(self.clients.claim()); });
