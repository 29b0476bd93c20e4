/*
 * Migration for AlvaVanContext. Up adds two nullable columns to Usuarios: AppVersion, text of up
 * to 20 characters, and UltimaAtividade, a DateTime. Down drops both columns and then runs
 * DropUsuarioColumns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NorsaRo.API.Data.AlvaVanContext))]
    [Migration("20260116200546_AddAppTrackingFieldsToUsuario")]
    public partial class AddAppTrackingFieldsToUsuario : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "AppVersion",
                table: "Usuarios",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // A DateTime column with SQL type TEXT, so dates are kept as strings. It is nullable,
            // so existing rows get null.
            migrationBuilder.AddColumn<DateTime>(
                name: "UltimaAtividade",
                table: "Usuarios",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AppVersion",
                table: "Usuarios");

            migrationBuilder.DropColumn(
                name: "UltimaAtividade",
                table: "Usuarios");

            // Called after the two Usuarios drops, so its operations are queued after them.
            DropUsuarioColumns(migrationBuilder);
        }
    }
}
