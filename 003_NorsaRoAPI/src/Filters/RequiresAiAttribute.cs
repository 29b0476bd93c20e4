namespace NorsaRo.API.Filters;

// Marca action ou controller cuja ferramenta pressupõe IA local. Com a IA
// desligada, o acesso cai em 404, como se a ação não existisse.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequiresAiAttribute : Attribute
{
}
