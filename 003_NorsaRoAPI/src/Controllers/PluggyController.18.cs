using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.API.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public partial class PluggyController : ControllerBase
    {
    }
}
