namespace NorsaRo.API.Services.Desktop;

/// <summary>Sessão da conta on-line por perfil local, guardada no diretório de dados do Desktop.</summary>
public interface IContaNuvemStore
{
    ContaNuvem? Ler(short usuarioIdLocal);
    void Gravar(short usuarioIdLocal, ContaNuvem conta);
    void Apagar(short usuarioIdLocal);
    bool Existe(short usuarioIdLocal);
}
