namespace NorsaRo.API.Services.Desktop;

// A conta na Nuvem que assume um espelho ainda não vinculado.
public sealed record IdentidadeNuvem(string Nome, string Sobrenome, string Email);
