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
        // O snapshot do modelo não veio com o projeto; o aviso de modelo pendente é ignorado em
        // OnConfiguringRelational.
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
        }
    }
}
