/*
 * Private helper used by Down that drops table SupportDatabaseFiles and deletes columns from
 * Usuario, Subcategoria, Movimentacao, deviceUsuario, Conta, Categoria, BillUsuario and Bill. Each
 * call only queues an operation on the MigrationBuilder. Nothing runs until EF Core executes the
 * migration, and the operations then run in the order they were queued.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddAppTrackingFieldsToUsuario : Migration
    {
        /// <inheritdoc />
        private void DropUsuarioColumns(MigrationBuilder migrationBuilder)
        {
            // Queued first, so the table is gone before any column drop runs; its rows are lost,
            // and Up does not recreate the table.
            migrationBuilder.DropTable(
                name: "SupportDatabaseFiles");

            // Seven columns of table Usuario, and any values in them are lost on rollback. Each
            // DropColumn needs the named column to exist in the current schema, or the generated
            // SQL fails when it runs.
            migrationBuilder.DropColumn(
                name: "AppVersion",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "LastAppLogin",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "OnboardingCompleted",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "Platform",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "RegistrationSource",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "ValidationPin",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "ValidationPinExpiry",
                table: "Usuario");

            // Subcategoria, Movimentacao, Conta and Categoria each lose IsDeleted and UpdatedAt,
            // and Movimentacao also loses MovimentacaoAnexo.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Subcategoria");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Subcategoria");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Movimentacao");

            migrationBuilder.DropColumn(
                name: "MovimentacaoAnexo",
                table: "Movimentacao");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Movimentacao");

            // Three columns of deviceUsuario; this AppVersion is a separate column from the one
            // dropped on Usuario above.
            migrationBuilder.DropColumn(
                name: "AppVersion",
                table: "deviceUsuario");

            migrationBuilder.DropColumn(
                name: "IsOfflineMode",
                table: "deviceUsuario");

            migrationBuilder.DropColumn(
                name: "PushToken",
                table: "deviceUsuario");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Categoria");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Categoria");

            // Six columns of BillUsuario, followed by GoogleProductId on Bill as the last queued
            // operation.
            migrationBuilder.DropColumn(
                name: "AutoRenew",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "CreatedAt",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "ExpirationDate",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "OrderId",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "PurchaseToken",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "BillUsuario");

            migrationBuilder.DropColumn(
                name: "GoogleProductId",
                table: "Bill");
        }
    }
}
