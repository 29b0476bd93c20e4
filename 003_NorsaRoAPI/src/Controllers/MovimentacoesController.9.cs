using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
}
