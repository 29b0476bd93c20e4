/*
 * Creates the EmailEnviadoDestinatarioMensag table, which holds rows per email recipient. Each row
 * is keyed by the sent email's ID, the recipient address and a 50-character message value, and is
 * tied back to its recipient row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <summary>
        /// Runs as one step of this migration's Up work. The EmailEnviadoDestinatario table must
        /// already exist when this runs, or creating the foreign key fails.
        /// </summary>
        private void UpEmailEnviadoDestinatario(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "EmailEnviadoDestinatarioMensag",
                columns: table => new
                {
                    EmailEnviadoDestMensagemDAta = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    EmailEnviadoID = table.Column<int>(type: "int", nullable: false),
                    EmailEnviadoDestinatarioEmail = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    // A three-column composite key lets one recipient own many rows that differ
                    // only by EmailEnviadoDestMensagemDAta. A second row with the same three
                    // values is rejected.
                    table.PrimaryKey("PK__EmailEnv__F7976CC6D4D10914", x => new
                    {
                        x.EmailEnviadoID,
                        x.EmailEnviadoDestinatarioEmail,
                        x.EmailEnviadoDestMensagemDAta
                    });
                    // The first two key columns reference the recipient table's composite key.
                    // Because of NoAction, deleting a recipient that still has rows here is
                    // refused rather than cascaded.
                    table.ForeignKey(
                        name: "IEMAILENVIADODESTINATARIOMENS1",
                        columns: x => new
                        {
                            x.EmailEnviadoID,
                            x.EmailEnviadoDestinatarioEmail
                        },
                        principalTable: "EmailEnviadoDestinatario",
                        principalColumns: new[] { "EmailEnviadoID", "EmailEnviadoDestinatarioEmail" },
                        onDelete: ReferentialAction.NoAction);
                });
        }
    }
}
