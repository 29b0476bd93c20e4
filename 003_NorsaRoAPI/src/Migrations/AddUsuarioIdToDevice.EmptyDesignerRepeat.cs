using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    [DbContext(typeof(AlvaVanContext))]
    [Migration("20260105213315_AddUsuarioIdToDevice")]
    partial class AddUsuarioIdToDevice
    {
    }
}
