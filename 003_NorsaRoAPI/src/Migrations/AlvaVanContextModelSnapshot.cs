using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    [DbContext(typeof(AlvaVanContext))]
    partial class AlvaVanContextModelSnapshot : ModelSnapshot
    {
    }
}
