namespace NorsaRo.API.Services.Desktop;

/// <summary>Retrato dos direitos da conta on-line, guardado por usuário local.</summary>
public interface IDireitoNuvemStore
{
    DireitoNuvemSnapshot? Ler(short usuarioIdLocal);
    void Gravar(short usuarioIdLocal, string jsonBruto, string origemNuvem, short usuarioIdNuvem);
}
