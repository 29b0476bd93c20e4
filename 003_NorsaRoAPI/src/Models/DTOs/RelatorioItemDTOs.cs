namespace NorsaRo.API.Models.DTOs;

// Itens de RelatorioDnaDTO e RelatorioExtrasDTO que nenhum código da API preenche ainda.

/// <summary>Mês da evolução no relatório DNA.</summary>
public class EvolucaoMesItem
{
}

/// <summary>Tarifa bancária do mês no relatório de extras.</summary>
public class TarifaItem
{
}
