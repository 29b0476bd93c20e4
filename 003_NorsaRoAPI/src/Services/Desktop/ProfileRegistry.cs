using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

public sealed class ProfileEntry
{
    public short UsuarioId { get; set; }

    public string Nome { get; set; } = "";

    public DateTime CriadoEm { get; set; }

    public DateTime? UltimoAcesso { get; set; }

    // Duas identidades, e a ordem importa: UsuarioId é a do banco deste espelho e
    // cai na reabsorção; InstalacaoPerfilId é a que sobrevive a ela, e é por esta
    // que ele se acha no banco de volta quando a Nuvem devolve outro número.
    //
    // ContaEmail aponta a que conta de cliente o perfil pertence.
    public Guid? InstalacaoPerfilId { get; set; }

    public string? ContaEmail { get; set; }
}

// Os perfis deste aparelho e qual deles está ativo. O registro só sabe o número
// e o nome de cada perfil: dado de perfil fica no banco do perfil, este aqui é o
// índice bruto que não precisa abrir banco nenhum para responder a tela de entrada.
public sealed class ProfileRegistry : IProfileRegistry
{
    private readonly object _trava = new();
    private readonly string _caminho;
    private Arquivo _dados;

    // A camada de licença abre o mesmo profiles.json por outra instância deste
    // registro, com os próprios caches. Sem isto, cada escrita desta pisava o que
    // a outra tinha escrito por último, e a consequência era uma licença que só
    // existia na memória do processo que colou a chave.
    private (long Quando, long Tamanho) _assinatura;

    public ProfileRegistry(string? dataDirectory = null)
    {
        string dir = dataDirectory ?? DesktopEnvironment.DataDirectory;
        _caminho = Path.Combine(dir, "profiles.json");
        try
        {
            _dados = Ler();
            _assinatura = AssinaturaAtual();
        }
        catch (IOException)
        {
            _dados = new Arquivo();
            _assinatura = (-1, -1);
        }
    }

    /// <summary>
    /// The last write time plus the length act as a cheap change marker. (0, 0) stands for a
    /// missing or unreadable file, so a deletion is also noticed as a change.
    /// </summary>
    private (long, long) AssinaturaAtual()
    {
        try
        {
            var info = new FileInfo(_caminho);
            return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : (0, 0);
        }
        catch
        {
            return (0, 0);
        }
    }

    // Chamar com o lock tomado. Relê só quando a assinatura mudou, que é o que
    // torna esta barata de chamar a cada leitura: com tudo em memória, perfil nenhum
    // enxergava a escrita de outro.
    private void SincronizarComDisco()
    {
        (long, long) atual = AssinaturaAtual();
        if (atual == _assinatura)
        {
            return;
        }

        // The signature is updated only after a successful reread, so a read that fails
        // transiently keeps the previous data and is retried on the next call.
        try
        {
            _dados = Ler();
        }
        catch (IOException)
        {
            return;
        }

        _assinatura = atual;
    }

    public IReadOnlyList<ProfileEntry> List()
    {
        lock (_trava)
        {
            SincronizarComDisco();
            // Callers receive a copy ordered by id, but its entries are the same objects held in
            // memory.
            return _dados.Perfis.OrderBy(p => p.UsuarioId).ToList();
        }
    }

    public short? ActiveId
    {
        get
        {
            lock (_trava)
            {
                SincronizarComDisco();
                // A stored active id that no longer matches any profile is ignored and the lowest
                // id is returned instead; with no profiles the result is null.
                if (_dados.Ativo is not null && _dados.Perfis.Any(p => p.UsuarioId == _dados.Ativo))
                {
                    return _dados.Ativo;
                }

                return _dados.Perfis.OrderBy(p => p.UsuarioId).FirstOrDefault()?.UsuarioId;
            }
        }
    }

    public void Register(short usuarioId, string nome)
    {
        Register(usuarioId, nome, null, null);
    }

    // Só o que vier não nulo toca o registro: perfil sem chave de conta continua
    // sendo um perfil normal, e não precisa saber disto.
    public void Register(short usuarioId, string nome, Guid? instalacaoPerfilId, string? contaEmail)
    {
        lock (_trava)
        {
            SincronizarComDisco();

            ProfileEntry? existente = _dados.Perfis.FirstOrDefault(p => p.UsuarioId == usuarioId);
            if (existente is not null)
            {
                // The name is always overwritten, while the install id and e-mail keep their old
                // values when null is passed.
                existente.Nome = nome;
                if (instalacaoPerfilId is not null) existente.InstalacaoPerfilId = instalacaoPerfilId;
                if (contaEmail is not null) existente.ContaEmail = contaEmail;
            }
            else
            {
                _dados.Perfis.Add(new ProfileEntry
                {
                    UsuarioId = usuarioId,
                    Nome = nome,
                    CriadoEm = DateTime.UtcNow,
                    InstalacaoPerfilId = instalacaoPerfilId,
                    ContaEmail = contaEmail,
                });
            }

            // Primeiro perfil do aparelho já nasce ativo, sem depender do
            // chamador lembrar de marcar.
            _dados.Ativo ??= usuarioId;
            Gravar();
        }
    }

    public void SetActive(short usuarioId)
    {
        lock (_trava)
        {
            SincronizarComDisco();
            // Activating an unknown id throws instead of leaving profiles.json pointing at
            // nothing.
            if (!_dados.Perfis.Any(p => p.UsuarioId == usuarioId))
            {
                throw new InvalidOperationException(
                    $"perfil {usuarioId} não está registrado");
            }

            _dados.Ativo = usuarioId;
            Gravar();
        }
    }

    public void Remove(short usuarioId)
    {
        lock (_trava)
        {
            SincronizarComDisco();
            _dados.Perfis.RemoveAll(p => p.UsuarioId == usuarioId);
            // After the active profile is removed, Ativo is left null and ActiveId falls back to
            // the lowest remaining id.
            if (_dados.Ativo == usuarioId) _dados.Ativo = null;
            Gravar();
        }
    }

    public bool IsRegistered(short usuarioId)
    {
        lock (_trava)
        {
            SincronizarComDisco();
            return _dados.Perfis.Any(p => p.UsuarioId == usuarioId);
        }
    }

    // Marca o último acesso do perfil. Só toca disco, fora do EF.
    public void TouchAccess(short usuarioId)
    {
        lock (_trava)
        {
            SincronizarComDisco();
            ProfileEntry? perfil = _dados.Perfis.FirstOrDefault(x => x.UsuarioId == usuarioId);
            if (perfil is null)
            {
                // An unknown id is silently ignored, with no write.
                return;
            }

            perfil.UltimoAcesso = DateTime.UtcNow;
            Gravar();
        }
    }

    private Arquivo Ler()
    {
        try
        {
            if (File.Exists(_caminho))
            {
                // A file containing the JSON literal null also yields empty data.
                return JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(_caminho)) ?? new Arquivo();
            }
        }
        catch (IOException)
        {
            throw;
        }
        catch
        {
        }

        // Arquivo corrompido não impede o app de abrir: recomeça vazio.
        return new Arquivo();
    }

    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    private void Gravar()
    {
        // Antes de reescrever: o que está em memória pode ter ficado para trás da
        // outra instância que gravou há pouco. Reler primeiro é o que faz a licença,
        // que acabou de colar a chave pelo fluxo dela, aparecer aqui sem precisar de
        // novo evento de lifetime.
        SincronizarComDisco();

        // Escrita atômica: profiles.json é a fonte de verdade do lado desktop,
        // um WriteAllText interrompido no meio deixaria o arquivo vazio e o app
        // travaria procurando perfil ativo.
        string tmp = _caminho + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_dados, Json));
        // Gravar does not refresh _assinatura after writing, so the next sync rereads this
        // process's own write once.
        File.Move(tmp, _caminho, overwrite: true);
    }

    private sealed class Arquivo
    {
        public List<ProfileEntry> Perfis { get; set; } = new();
        public short? Ativo { get; set; }
    }
}
