/*
 * Declares an Entity Framework Core migration for AppDbContext whose Up step performs no schema
 * operations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DorlaLio.Infrastructure.Data;

#nullable disable

namespace DorlaLio.Infrastructure.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260625142520_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Applying this changes no tables; EF Core still records the migration id in its history
        /// table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
