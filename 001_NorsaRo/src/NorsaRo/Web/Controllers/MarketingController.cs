/*
 * Handles the unsubscribe link by posting the email as JSON to the API and then showing the
 * confirmation view.
 */
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

public class MarketingController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;

    public MarketingController(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    [HttpGet("marketing/unsubscribe")]
    public async Task<IActionResult> Unsubscribe(string email)
    {
        // Only a missing or empty email is rejected; no format check happens here.
        if (string.IsNullOrEmpty(email)) return BadRequest("Email inválido.");
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { Email = email }), System.Text.Encoding.UTF8, "application/json");
            var response = await client.PostAsync("api/Marketing/unsubscribe", content);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success status raised by EnsureSuccessStatusCode, is
            // written to the console and the confirmation view is still rendered.
            System.Console.WriteLine("Error calling unsubscribe API: " + ex.Message);
        }
        
        ViewBag.Email = email;
        return View();
    }
}
