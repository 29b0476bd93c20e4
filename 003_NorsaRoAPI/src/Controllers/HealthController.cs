/*
 * Answers anonymous GET requests on this controller's route with a fixed Healthy status and the
 * current time from DateTimeHelper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
[AllowAnonymous]
public class HealthController : ControllerBase
{
    [HttpGet]
    public IActionResult Get()
    {
        return Ok(new { Status = "Healthy", DateTimeHelper.Now });
    }
}
