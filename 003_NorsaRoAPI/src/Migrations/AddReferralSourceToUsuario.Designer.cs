using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlvaVanContext))]
    [Migration("20260323194800_AddReferralSourceToUsuario")]
    public partial class AddReferralSourceToUsuario : Migration
    {
    }
}
