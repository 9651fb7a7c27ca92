/*
 * Reshapes the survey tables and records the full database model this step leaves behind. Up drops
 * the SurveyDetails table and the pushtime, submit and submitby columns of Surveys. It then adds
 * isdel, state and title to Surveys and creates SurveySubmit and SurveySubmitDetails, which carry
 * those dropped columns together with plain string columns that name a survey or a submission.
 * Down reverses these steps in groups, but it restores only structure: rows and values removed by
 * Up come back empty or as defaults. BuildTargetModel lists each entity's columns, lengths,
 * required flags, key and table name as they stand after Up, and declares no relationships or
 * indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to MyContext. EF Core orders migrations by the
    /// id in the Migration attribute and writes that id to its history table once Up has run.
    /// Renaming the id would make a database that already ran this step see it as new and not yet
    /// applied.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20180504064822_v1805-beta7")]
    public class v1805beta7 : Migration
    {
        /// <summary>
        /// Nothing here copies data from the old shape to the new one. SurveyDetails and the three
        /// Surveys columns are dropped before the new tables exist, so their contents are gone when
        /// Up finishes, and SurveySubmit and SurveySubmitDetails start with no rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes all of its rows. SurveySubmitDetails, created below, has
            // the same columns plus surveysubmit, but no rows are carried over into it.
            migrationBuilder.DropTable(
                name: "SurveyDetails");

            // pushtime, submit and submitby reappear as columns of SurveySubmit, so they are held
            // per submission row rather than per survey row. Whatever values Surveys held in them
            // are discarded here.
            migrationBuilder.DropColumn(
                name: "pushtime",
                table: "Surveys");

            migrationBuilder.DropColumn(
                name: "submit",
                table: "Surveys");

            migrationBuilder.DropColumn(
                name: "submitby",
                table: "Surveys");

            // Each added column is NOT NULL, so the default is what fills rows that already exist
            // in Surveys. For example, a survey row present before Up has isdel 0, state 0 and
            // title "" afterwards.
            migrationBuilder.AddColumn<int>(
                name: "isdel",
                table: "Surveys",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "state",
                table: "Surveys",
                nullable: false,
                defaultValue: 0);

            // title is required and capped at 100 characters. Existing rows receive the empty
            // string, which meets NOT NULL even though it carries no text.
            migrationBuilder.AddColumn<string>(
                name: "title",
                table: "Surveys",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            // surveys is a plain string column of up to 50 characters. No foreign key or index is
            // declared, so the database neither checks that it matches a Surveys id nor removes
            // submissions when a survey row is deleted. Every column is NOT NULL, so an insert
            // that leaves any string column null fails.
            migrationBuilder.CreateTable(
                name: "SurveySubmit",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    isdel = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    pushtime = table.Column<long>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    submit = table.Column<long>(nullable: false),
                    submitby = table.Column<string>(maxLength: 50, nullable: false),
                    surveys = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // Apart from NOT NULL and the length limits, the primary key on id is the only
                    // rule the database enforces for this table: two rows cannot share an id.
                    table.PrimaryKey("PK_SurveySubmit", x => x.id);
                });

            // Same columns, lengths and NOT NULL flags as the SurveyDetails table dropped above,
            // plus surveysubmit. surveys and surveysubmit are plain strings with no foreign key,
            // so keeping them consistent with Surveys and SurveySubmit is up to the code that
            // writes them. input allows up to 2000 characters, the widest column in either new
            // table.
            migrationBuilder.CreateTable(
                name: "SurveySubmitDetails",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    flags = table.Column<string>(maxLength: 50, nullable: false),
                    index = table.Column<string>(maxLength: 50, nullable: false),
                    input = table.Column<string>(maxLength: 2000, nullable: false),
                    surveys = table.Column<string>(maxLength: 50, nullable: false),
                    surveysubmit = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    // The key on id is the only index; no index is declared on surveys or
                    // surveysubmit, so looking up detail rows by either column has no index to
                    // use.
                    table.PrimaryKey("PK_SurveySubmitDetails", x => x.id);
                });
        }

        /// <summary>
        /// Undoes Up. The new tables and added columns are dropped first, then the old columns and
        /// SurveyDetails come back. Anything written to SurveySubmit, SurveySubmitDetails, isdel,
        /// state or title is lost, and the restored columns hold defaults rather than the values Up
        /// removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign keys exist between these tables, so the order of these two drops does not
            // matter to the database.
            migrationBuilder.DropTable(
                name: "SurveySubmit");

            migrationBuilder.DropTable(
                name: "SurveySubmitDetails");

            // Removes each column Up added; any text stored in title is discarded along with the
            // flags in isdel and state.
            migrationBuilder.DropColumn(
                name: "isdel",
                table: "Surveys");

            migrationBuilder.DropColumn(
                name: "state",
                table: "Surveys");

            migrationBuilder.DropColumn(
                name: "title",
                table: "Surveys");

            // The restored columns are NOT NULL, so each existing Surveys row receives pushtime 0,
            // submit 0 and submitby "". The values these columns held before Up are not brought
            // back.
            migrationBuilder.AddColumn<long>(
                name: "pushtime",
                table: "Surveys",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "submit",
                table: "Surveys",
                nullable: false,
                defaultValue: 0L);

            // submitby comes back with a 50-character limit and an empty-string default, matching
            // the submitby column in SurveySubmit.
            migrationBuilder.AddColumn<string>(
                name: "submitby",
                table: "Surveys",
                maxLength: 50,
                nullable: false,
                defaultValue: "");

            // Recreates SurveyDetails empty, with the columns of SurveySubmitDetails minus
            // surveysubmit. Rows from SurveySubmitDetails are not moved into it.
            migrationBuilder.CreateTable(
                name: "SurveyDetails",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    flags = table.Column<string>(maxLength: 50, nullable: false),
                    index = table.Column<string>(maxLength: 50, nullable: false),
                    input = table.Column<string>(maxLength: 2000, nullable: false),
                    surveys = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SurveyDetails", x => x.id);
                });
        }

        /// <summary>
        /// Describes every entity as it stands after Up; EF Core exposes it as this migration's
        /// target model. It holds only properties, keys and table names, with no relationships,
        /// indexes or seed data. Up and this model describe the same end state, so a change to one
        /// needs the matching change in the other.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Model-wide annotations: the MySQL provider's default value-generation strategy and
            // the EF Core product version string. Every key in this model is a string column.
            modelBuilder
                .HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "2.0.2-rtm-10011");

            // Pattern shared by the entities below: a key column marked ValueGeneratedOnAdd,
            // IsRequired turning a string column NOT NULL, strings without IsRequired left
            // nullable, and int, long and double columns NOT NULL because those CLR types cannot
            // hold null.
            modelBuilder.Entity("Models.Classes", b =>
                {
                    // ValueGeneratedOnAdd marks id as receiving its value when the row is added;
                    // HasMaxLength(50) sets the column size.
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("grade")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    // remarks has no IsRequired, so unlike grade, name and organ it may be null;
                    // at 1000 characters it is the widest column in Classes.
                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    // sort and state are NOT NULL ints with no default in the model, so EF Core
                    // writes whatever the entity holds, which is 0 if the code never set it.
                    b.Property<int>("sort");

                    b.Property<int>("state");

                    // wkey is required here and in every entity except Token, where it may be
                    // null.
                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    // id is the primary key; each entity below closes the same way, with HasKey on
                    // its key column and ToTable naming a table identical to the entity's short
                    // name.
                    b.HasKey("id");

                    b.ToTable("Classes");
                });

            // organ, student and wkey are the required strings; studentid, studentname, createsid,
            // verifysid, feescale and reasons may be null.
            modelBuilder.Entity("Models.Discount", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // create and verify are stored as 64-bit integers rather than date columns, so
                    // any time they hold is encoded by the code that writes them.
                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .HasMaxLength(50);

                    b.Property<int>("mode");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    // quotiety is a NOT NULL double, as is every numeric non-integer column in
                    // this model.
                    b.Property<double>("quotiety");

                    b.Property<string>("reasons")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("studentid")
                        .HasMaxLength(50);

                    b.Property<string>("studentname")
                        .HasMaxLength(50);

                    b.Property<int>("times");

                    b.Property<long>("verify");

                    b.Property<string>("verifysid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Discount");
                });

            // Unlike most entities, classes and student are optional here; organ, term and wkey
            // are the required strings.
            modelBuilder.Entity("Models.Entrance", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    // entertime is a string of up to 50 characters, not a number like create, so
                    // comparisons and sorting on it are text comparisons.
                    b.Property<string>("entertime")
                        .HasMaxLength(50);

                    b.Property<int>("islock");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("student")
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Entrance");
                });

            // classes, organ, student, term and wkey are required; content, payid, pushreturn and
            // remarks may be null. fullprice, discount and paid are separate double columns, and
            // ispay, monthly and pushstate are NOT NULL ints.
            modelBuilder.Entity("Models.FeeOrder", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("content")
                        .HasMaxLength(200);

                    b.Property<long>("create");

                    b.Property<double>("discount");

                    b.Property<double>("fullprice");

                    b.Property<int>("ispay");

                    b.Property<int>("monthly");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("paid");

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<string>("pushreturn")
                        .HasMaxLength(500);

                    b.Property<int>("pushstate");

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeOrder");
                });

            // feeorder is a required 50-character string. No foreign key is declared from it to
            // FeeOrder, so the database does not delete detail rows when their order row is
            // deleted.
            modelBuilder.Entity("Models.FeeOrderDetail", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    // begintime and endtime are optional strings rather than date columns, so
                    // range checks on them compare text.
                    b.Property<string>("begintime")
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("count");

                    b.Property<double>("discount");

                    b.Property<string>("discountid")
                        .HasMaxLength(50);

                    b.Property<string>("endtime")
                        .HasMaxLength(50);

                    // feeorder, feescale and feescalename are all required, so a detail row always
                    // names its fee scale both by feescale and by feescalename.
                    b.Property<string>("feeorder")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("feescalename")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("price");

                    b.Property<string>("remark")
                        .HasMaxLength(100);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeOrderDetail");
                });

            // detailid, orderid, feescale and sid are required strings. year and month are
            // separate NOT NULL int columns rather than a single date, so a period is matched by
            // comparing both.
            modelBuilder.Entity("Models.FeeOrderMonthly", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<double>("count");

                    b.Property<long>("create");

                    b.Property<string>("detailid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("islock");

                    b.Property<int>("month");

                    b.Property<string>("orderid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("price");

                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("year");

                    b.HasKey("id");

                    b.ToTable("FeeOrderMonthly");
                });

            // Only name, organ and wkey are required; feenumber, product and remarks may be null,
            // and price is a NOT NULL double.
            modelBuilder.Entity("Models.FeeScale", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("feenumber")
                        .HasMaxLength(50);

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("price");

                    b.Property<string>("product")
                        .HasMaxLength(50);

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("FeeScale");
                });

            // organ is optional here, while every other entity with an organ column requires it;
            // besides the key, only term and wkey must be present.
            modelBuilder.Entity("Models.Grade", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("grade")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .HasMaxLength(50);

                    b.Property<string>("term")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Grade");
                });

            // from is also an SQL keyword, as are index, create and update used elsewhere. EF Core
            // quotes identifiers in the SQL it builds, so these names work through EF Core, but
            // hand-written SQL must quote them too.
            modelBuilder.Entity("Models.Pay", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<long>("create");

                    b.Property<string>("from")
                        .HasMaxLength(50);

                    b.Property<string>("fromid")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<double>("payamount");

                    b.Property<string>("payee")
                        .HasMaxLength(50);

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<string>("payorder")
                        .HasMaxLength(50);

                    // paytime and ticket are longs beside create, and payway is a NOT NULL int;
                    // amount and payamount are separate doubles.
                    b.Property<long>("paytime");

                    b.Property<int>("payway");

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("ticket");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Pay");
                });

            // index is a string capped at 10 characters, so ordering by it is textual: "10" sorts
            // before "2". The same holds for index in SurveySubmitDetails.
            modelBuilder.Entity("Models.Question", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("category")
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("index")
                        .HasMaxLength(10);

                    b.Property<int>("isdel");

                    // questionary is the only required string besides wkey; category, index and
                    // title may be null.
                    b.Property<string>("questionary")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .HasMaxLength(200);

                    b.Property<int>("type");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Question");
                });

            // Only wkey is required; name, outline and categories may all be null, so a row can
            // exist without a name.
            modelBuilder.Entity("Models.Questionary", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("categories")
                        .HasMaxLength(500);

                    b.Property<long>("create");

                    b.Property<int>("isdel");

                    b.Property<string>("name")
                        .HasMaxLength(50);

                    b.Property<string>("outline")
                        .HasMaxLength(500);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Questionary");
                });

            // question is optional here, unlike questionary in Question, so an option row can be
            // stored with a null question value. flag is capped at 10 characters.
            modelBuilder.Entity("Models.QuestionOption", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("flag")
                        .HasMaxLength(10);

                    b.Property<int>("isdel");

                    // isinput and isdel are NOT NULL ints, so each option row carries a value for
                    // both, 0 when unset.
                    b.Property<int>("isinput");

                    b.Property<string>("question")
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .HasMaxLength(100);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("QuestionOption");
                });

            // organ, student and wkey are the required strings. feescale and feescalename are
            // optional here, though FeeOrderDetail requires both.
            modelBuilder.Entity("Models.Refund", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<double>("count");

                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .HasMaxLength(50);

                    b.Property<string>("feescalename")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("payway");

                    b.Property<string>("reasons")
                        .HasMaxLength(500);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("verify");

                    b.Property<string>("verifysid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Refund");
                });

            // amount and balance are separate NOT NULL doubles; create, paytime and update are
            // longs. payid, purpose and remarks may be null.
            modelBuilder.Entity("Models.RetainerFee", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

                    b.Property<double>("balance");

                    b.Property<long>("create");

                    b.Property<int>("ispay");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("payid")
                        .HasMaxLength(50);

                    b.Property<long>("paytime");

                    b.Property<string>("purpose")
                        .HasMaxLength(50);

                    b.Property<string>("remarks")
                        .HasMaxLength(500);

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("type");

                    b.Property<long>("update");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("RetainerFee");
                });

            // Staff and Student use a column named del, while Question, Questionary,
            // QuestionOption, Surveys and SurveySubmit use isdel.
            modelBuilder.Entity("Models.Staff", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    b.Property<int>("del");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("position")
                        .HasMaxLength(50);

                    b.Property<int>("sex");

                    b.Property<string>("type")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Staff");
                });

            // name is required but capped at 20 characters, tighter than the 50 used for name in
            // Classes, FeeScale and Staff; idnumber, parentname1, parentname2, telnumber1 and
            // telnumber2 are capped at 20 as well.
            modelBuilder.Entity("Models.Student", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    // The birth date is split into three NOT NULL ints, birthdayyear,
                    // birthdaymonth and birthdayday, so a student whose date is never set is
                    // stored as 0, 0, 0.
                    b.Property<int>("birthdayday");

                    b.Property<int>("birthdaymonth");

                    b.Property<int>("birthdayyear");

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<int>("del");

                    b.Property<int>("enrollmentyear");

                    b.Property<string>("idnumber")
                        .HasMaxLength(20);

                    b.Property<int>("islock");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(20);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("parentname1")
                        .HasMaxLength(20);

                    b.Property<string>("parentname2")
                        .HasMaxLength(20);

                    b.Property<string>("pinying")
                        .HasMaxLength(50);

                    b.Property<string>("relationship1")
                        .HasMaxLength(30);

                    b.Property<string>("relationship2")
                        .HasMaxLength(30);

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    b.Property<int>("sex");

                    b.Property<int>("state");

                    b.Property<string>("studentid")
                        .HasMaxLength(50);

                    b.Property<string>("telnumber1")
                        .HasMaxLength(20);

                    b.Property<string>("telnumber2")
                        .HasMaxLength(20);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Student");
                });

            // Matches the shape Up leaves: isdel, state and title are present and pushtime, submit
            // and submitby are gone. title is required with a 100-character limit, the same as in
            // the AddColumn call.
            modelBuilder.Entity("Models.Surveys", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<int>("isdel");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("questionary")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Surveys");
                });

            // Matches the SurveySubmit table created in Up column for column: every string here is
            // required, as every column there is nullable: false.
            modelBuilder.Entity("Models.SurveySubmit", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<int>("isdel");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("pushtime");

                    b.Property<string>("student")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<long>("submit");

                    b.Property<string>("submitby")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("surveys")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("SurveySubmit");
                });

            // Matches the SurveySubmitDetails table created in Up; flags, index, input, surveys
            // and surveysubmit are required, input with a 2000-character limit.
            modelBuilder.Entity("Models.SurveySubmitDetails", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("flags")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("index")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("input")
                        .IsRequired()
                        .HasMaxLength(2000);

                    b.Property<string>("surveys")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("surveysubmit")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("SurveySubmitDetails");
                });

            // term and year are NOT NULL ints. Term has no organ column, while Entrance, FeeOrder,
            // FeeOrderDetail and Grade each store term as a required string.
            modelBuilder.Entity("Models.Term", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    b.Property<int>("state");

                    b.Property<int>("term");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("year");

                    b.HasKey("id");

                    b.ToTable("Term");
                });

            // The only entity keyed by a column named key rather than id, and the only one whose
            // wkey may be null. token holds up to 1000 characters, https is a NOT NULL int and
            // update is a long.
            modelBuilder.Entity("Models.Token", b =>
                {
                    b.Property<string>("key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<int>("https");

                    b.Property<string>("token")
                        .HasMaxLength(1000);

                    b.Property<long>("update");

                    b.Property<string>("wkey")
                        .HasMaxLength(50);

                    b.HasKey("key");

                    b.ToTable("Token");
                });
        }
    }
}
