/*
 * Adds three payment-review columns to the TournamentSubscriptions table and removes them again on
 * rollback; EF Core links the migration to AppDbContext through its attributes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261017160000_AddSubscriptionPaymentReview")]
public class AddSubscriptionPaymentReview : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows are left without a fee.
        migrationBuilder.AddColumn<decimal>(
            name: "UnitFee",
            table: "TournamentSubscriptions",
            type: "decimal(18,2)",
            nullable: true);

        // Not nullable, so every existing row receives the default 0; a NOT NULL column without a
        // default cannot be added to a table that already holds rows.
        migrationBuilder.AddColumn<int>(
            name: "PaymentStatus",
            table: "TournamentSubscriptions",
            type: "int",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<DateTime>(
            name: "PaymentReviewedAt",
            table: "TournamentSubscriptions",
            type: "datetime2",
            nullable: true);
    }

    /// <summary>
    /// Rollback drops all three columns, so any fees, statuses and review times stored in them are
    /// lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "UnitFee",
            table: "TournamentSubscriptions");

        migrationBuilder.DropColumn(
            name: "PaymentStatus",
            table: "TournamentSubscriptions");

        migrationBuilder.DropColumn(
            name: "PaymentReviewedAt",
            table: "TournamentSubscriptions");
    }
}
