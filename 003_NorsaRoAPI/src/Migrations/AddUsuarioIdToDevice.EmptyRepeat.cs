using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations;

/// <inheritdoc />
public partial class AddUsuarioIdToDevice : Migration
{
}
