using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    [DbContext(typeof(AlvaVanContext))]
    [Migration("20260323194800_AddReferralSourceToUsuario")]
    public partial class AddReferralSourceToUsuario : Migration
    {
    }
}
