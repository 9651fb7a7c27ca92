/*
 * Adds a nullable text column "source" of up to 50 characters to the RetainerFee table when
 * applied, and drops it when reverted.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace app.Migrations
{
    public partial class v1805beta9 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default for rows already in the table.
            migrationBuilder.AddColumn<string>(
                name: "source",
                table: "RetainerFee",
                maxLength: 50,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values written to it since Up ran.
            migrationBuilder.DropColumn(
                name: "source",
                table: "RetainerFee");
        }
    }
}
