namespace NorsaRo.API.Services.Conversao;

/// <summary>Plano que vale para o usuário agora (assinatura, trial ou gratuito).</summary>
public enum PlanoEfetivo { Free = 0, Trial = 1, Premium = 2, PremiumPlus = 3, PremiumPro = 4 }
