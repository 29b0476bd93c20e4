/*
 * Covers two web-layer pieces. One is a decimal model binder that accepts either comma or dot as
 * the decimal separator. The other is a view location expander that decides whether V2 views are
 * searched before or after the classic ones. The binder runs through a hand-built binding context
 * that reads the query value "valor". The expander runs PopulateValues and then
 * ExpandViewLocations, with the edition service and the UI cookie as its inputs.
 */
extern alias web;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using NorsaRo.API.Services.Desktop;
using web::NorsaRo.Web.Infrastructure;
using web::NorsaRo.Web.Models.Binders;

namespace NorsaRo.Tests.Web;

public class FlexibleDecimalModelBinderTests
{
    private static async Task<ModelBindingContext> Bind(string bruto)
    {
        // The query value provider uses the invariant culture, so a successful bind of "15,42"
        // comes from the binder itself.
        var ctx = new DefaultModelBindingContext
        {
            ModelName = "valor",
            ModelMetadata = new EmptyModelMetadataProvider().GetMetadataForType(typeof(decimal)),
            ModelState = new ModelStateDictionary(),
            ValueProvider = new QueryStringValueProvider(BindingSource.Query,
                new QueryCollection(new Dictionary<string, StringValues> { ["valor"] = bruto }), CultureInfo.InvariantCulture),
        };
        // Binding writes into ctx.Result and ctx.ModelState instead of returning a value, so the
        // whole context goes back to the asserts.
        await new FlexibleDecimalModelBinder().BindModelAsync(ctx);
        return ctx;
    }

    [Theory]
    [InlineData("15,42")]
    [InlineData("15.42")]
    public async Task Virgula_ou_ponto_dao_o_mesmo_valor(string bruto)
    {
        var ctx = await Bind(bruto);
        Assert.True(ctx.Result.IsModelSet);
        Assert.Equal(15.42m, ctx.Result.Model);
    }

    [Fact]
    public async Task Texto_invalido_vira_erro_de_validacao()
    {
        // A word that is no number leaves the model unset and records an error.
        var ctx = await Bind("quinze");
        Assert.False(ctx.Result.IsModelSet);
        Assert.False(ctx.ModelState.IsValid);
    }
}

public class UiV2ViewLocationExpanderTests
{
    private static List<string> Locais(bool local, string? cookie)
    {
        // The fixed edition is registered in RequestServices for the expander to resolve.
        var servicos = new ServiceCollection().AddSingleton<IEditionService>(new EdicaoFixa(local)).BuildServiceProvider();
        var http = new DefaultHttpContext { RequestServices = servicos };
        if (cookie != null) http.Request.Headers.Cookie = $"{UiV2ViewLocationExpander.CookieName}={cookie}";
        var ctx = new ViewLocationExpanderContext(new ActionContext(http, new RouteData(), new ActionDescriptor()),
            "Index", "Contas", null, null, true) { Values = new Dictionary<string, string?>() };
        var expander = new UiV2ViewLocationExpander();
        expander.PopulateValues(ctx);
        // One classic pattern goes in. The expected lists add the controller's V2 folder and
        // Shared/V2, either ahead of the classic pattern or after it.
        return expander.ExpandViewLocations(ctx, new[] { "/Views/{1}/{0}.cshtml" }).ToList();
    }

    [Fact]
    public void Cookie_v2_poe_as_views_V2_na_frente()
        => Assert.Equal(new[] { "/Views/{1}/V2/{0}.cshtml", "/Views/Shared/V2/{0}.cshtml", "/Views/{1}/{0}.cshtml" }, Locais(false, "v2"));

    [Fact]
    public void Sem_cookie_na_nuvem_fica_a_view_classica_e_a_V2_so_na_falta_dela()
        => Assert.Equal(new[] { "/Views/{1}/{0}.cshtml", "/Views/{1}/V2/{0}.cshtml", "/Views/Shared/V2/{0}.cshtml" }, Locais(false, null));

    /// <summary>
    /// The local edition puts V2 first even when the cookie asks for classic.
    /// </summary>
    [Fact]
    public void Edicao_local_usa_sempre_V2()
        => Assert.Equal("/Views/{1}/V2/{0}.cshtml", Locais(true, "classic")[0]);
}
