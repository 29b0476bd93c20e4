namespace NorsaRo.API.Services.Security;

/// <summary>
/// Proteção de dados sensíveis gravados no banco (identificadores do Pluggy, CPF, tokens).
/// Implementada por <see cref="SensitiveDataProtector"/>; o AlvaVanContext a usa nas conversões
/// de valor das colunas sensíveis.
/// </summary>
public interface ISensitiveDataProtector
{
    string Protect(string plaintext);

    string Unprotect(string protectedValue);

    bool IsProtected(string? value);

    string ComputeCpfHash(string? cpf);

    string ComputeTokenHash(string? token);
}
