namespace NorsaRo.API.Models.DTOs;

/// <summary>Um login recente listado no painel do admin.</summary>
public class RecentLoginDTO
{
    public string UsuarioNome { get; set; } = "";
    public string UsuarioEmail { get; set; } = "";
    public DateTime DataHora { get; set; }
}

/// <summary>Uma fatia do consumo de LLM (por recurso, modelo ou plano).</summary>
public class AdminLlmFatiaDTO
{
    public string Rotulo { get; set; } = "";
    public int Chamadas { get; set; }
    public long TokensEntrada { get; set; }
    public long TokensSaida { get; set; }
    public decimal CustoUsd { get; set; }
}
