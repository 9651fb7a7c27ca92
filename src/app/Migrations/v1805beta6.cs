/*
 * Adds two tables, SurveyDetails and Surveys, when the schema moves forward and drops them again
 * when it is rolled back. The model they must match is declared in the other half of this partial
 * class, so column names, lengths and nullability here must stay in step with it. Neither table
 * gets a foreign key; links such as survey, questionary and student are plain string columns of up
 * to 50 characters.
 */
using Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace app.Migrations
{
    public partial class v1805beta6 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so each row must carry flags, index and input, with
            // input capped at 2000 characters.
            migrationBuilder.CreateTable(
                name: "SurveyDetails",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    flags = table.Column<string>(maxLength: 50, nullable: false),
                    index = table.Column<string>(maxLength: 50, nullable: false),
                    input = table.Column<string>(maxLength: 2000, nullable: false),
                    survey = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // The string id is the only constraint, and no index is created on survey.
                    table.PrimaryKey("PK_SurveyDetails", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "Surveys",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    pushtime = table.Column<long>(nullable: false),
                    questionary = table.Column<string>(maxLength: 50, nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    submit = table.Column<long>(nullable: false),
                    submitby = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Only id is keyed; create, pushtime and submit are long columns that cannot
                    // hold null.
                    table.PrimaryKey("PK_Surveys", x => x.id);
                });
        }

        /// <summary>
        /// Reverses Up by dropping both tables, which removes all rows stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SurveyDetails");

            // With no foreign keys between the two tables, the order of these drops does not
            // matter.
            migrationBuilder.DropTable(
                name: "Surveys");
        }
    }
}
