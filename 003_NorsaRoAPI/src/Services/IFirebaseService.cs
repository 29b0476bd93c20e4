/*
 * Declares push sending to a raw FCM token or to a user id, plus a synchronous initializer. Both
 * send methods return a bool and take an optional data dictionary that defaults to null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services
{
    public interface IFirebaseService
    {
        Task<bool> EnviarNotificacaoAsync(string fcmToken, string titulo, string mensagem, Dictionary<string, string> dados = null);
        Task<bool> EnviarNotificacaoParaUsuarioAsync(int usuarioId, string titulo, string mensagem, Dictionary<string, string> dados = null);
        void InicializarFirebase();
    }
}
