namespace NorsaRo.API.Services.Desktop;

/// <summary>Edição do produto: Nuvem (hospedada) ou Local (Desktop).</summary>
public enum AppEdition { Cloud = 0, Local = 1 }
