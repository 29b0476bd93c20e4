/*
 * Renames the primary-key constraints on the Device, GXDEVICES and GXRESULTSETS tables while
 * keeping their key columns. The partial migration's up step drops each key under its current name
 * and re-creates it as PK_ plus the table name. The down step reverses this and restores the
 * earlier names.
 */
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
        /// <inheritdoc />
        private void UpDevicePrimaryKeys(MigrationBuilder migrationBuilder)
        {
            // All three drops come before any AddPrimaryKey call because a table can hold only one
            // primary key at a time.
            migrationBuilder.DropPrimaryKey(
                name: "PK__Device__091993B3FAEB5D0D",
                table: "Device");

            migrationBuilder.DropPrimaryKey(
                name: "PK__GXDEVICE__439FF00E86ADB7FC",
                table: "GXDEVICES");

            migrationBuilder.DropPrimaryKey(
                name: "PK__GXRESULT__75563B725C10776E",
                table: "GXRESULTSETS");

            // The columns match the dropped key, so only the constraint name changes. For example,
            // Device is still keyed by DeviceId and DeviceType, now under PK_Device.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Device",
                table: "Device",
                columns: new[] { "DeviceId", "DeviceType" });

            // The array order sets the column order of this four-column composite key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_GXDEVICES",
                table: "GXDEVICES",
                columns: new[] { "GXAPPLICATIONID", "GXQUERYID", "GXRESULTSET", "GXDEVICEID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_GXRESULTSETS",
                table: "GXRESULTSETS",
                columns: new[] { "GXRESULTSET", "GXROWPK" });
        }

        /// <inheritdoc />
        private void DownDevicePrimaryKeys(MigrationBuilder migrationBuilder)
        {
            // The down step mirrors the up step, dropping the new names before re-adding the old
            // ones.
            migrationBuilder.DropPrimaryKey(
                name: "PK_Device",
                table: "Device");

            migrationBuilder.DropPrimaryKey(
                name: "PK_GXDEVICES",
                table: "GXDEVICES");

            migrationBuilder.DropPrimaryKey(
                name: "PK_GXRESULTSETS",
                table: "GXRESULTSETS");

            // The earlier names must be restored verbatim, or the database will not match its
            // state from before this migration.
            migrationBuilder.AddPrimaryKey(
                name: "PK__Device__091993B3FAEB5D0D",
                table: "Device",
                columns: new[] { "DeviceId", "DeviceType" });

            migrationBuilder.AddPrimaryKey(
                name: "PK__GXDEVICE__439FF00E86ADB7FC",
                table: "GXDEVICES",
                columns: new[] { "GXAPPLICATIONID", "GXQUERYID", "GXRESULTSET", "GXDEVICEID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK__GXRESULT__75563B725C10776E",
                table: "GXRESULTSETS",
                columns: new[] { "GXRESULTSET", "GXROWPK" });
        }
    }
}
