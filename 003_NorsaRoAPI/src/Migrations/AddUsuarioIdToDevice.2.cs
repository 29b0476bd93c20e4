using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlvaVanContext))]
    [Migration("20260105213315_AddUsuarioIdToDevice")]
    public partial class AddUsuarioIdToDevice : Migration
    {
    }
}
