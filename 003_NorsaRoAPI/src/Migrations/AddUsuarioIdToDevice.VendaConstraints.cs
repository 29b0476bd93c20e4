/*
 * Declares the primary and foreign keys for two sale link tables created by this migration. Each
 * helper takes a table builder and passes column names to Key, which turns them into the
 * column-selector lambdas that the builder's key methods expect. The column type must have
 * properties with exactly these names.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace NorsaRo.API.Migrations
{
    public partial class AddUsuarioIdToDevice : Migration
    {
        private static void VendaTurmaConstraints<TColumns>(CreateTableBuilder<TColumns> table)
        {
            table.PrimaryKey("PK__Venda__827ACD9594BF7D16", Key<TColumns>("VendaId", "CursoId", "TurmaID"));
            table.ForeignKey(
                "IVENDA1",
                Key<TColumns>("VendaId"),
                "Venda1",
                "VendaId");
            // The two columns are matched to Turma's CursoId and TurmaID in the order given.
            table.ForeignKey(
                "IVENDA2",
                Key<TColumns>("CursoId", "TurmaID"),
                "Turma",
                new[]
                {
                    "CursoId",
                    "TurmaID"
                });
        }

        private static void VendaParcelaConstraints<TColumns>(CreateTableBuilder<TColumns> table)
        {
            table.PrimaryKey("PK__VendaPar__F1583A76F837B6E9", Key<TColumns>("VendaId", "ParcelaId"));
            table.ForeignKey(
                "IVENDAPARCELA1",
                Key<TColumns>("VendaId"),
                "Venda1",
                "VendaId");
        }

        /// <summary>
        /// Builds x =&gt; (object)x.Col for one name, or x =&gt; new Tuple(x.A, x.B[, x.C]) for two
        /// or three names. An unknown name makes Expression.Property throw.
        /// </summary>
        private static Expression<Func<TColumns, object>> Key<TColumns>(params string[] columns)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            var properties = columns.Select(c => (Expression)Expression.Property(x, c)).ToArray();
            if (properties.Length == 1)
            {
                return Expression.Lambda<Func<TColumns, object>>(Expression.Convert(properties[0], typeof(object)), x);
            }

            // For example, ("VendaId", "ParcelaId") gives a Tuple<,> closed over those two
            // properties' types.
            var tupleType = (properties.Length == 2 ? typeof(Tuple<,>) : typeof(Tuple<,,>))
                .MakeGenericType(properties.Select(p => p.Type).ToArray());
            return Expression.Lambda<Func<TColumns, object>>(
                Expression.New(tupleType.GetConstructors()[0], properties), x);
        }
    }
}
