/*
 * Defines the initial database schema for the models in MyContext. Up creates fifteen tables, Down
 * drops the same fifteen, and BuildTargetModel describes, entity by entity, the model the database
 * matches after Up. Every table has a single string primary key and no foreign keys or indexes.
 * Links that the deduction report joins on, such as FeeOrderMonthly.orderid to FeeOrder.id or
 * FeeOrder.payid to Pay.id, therefore hold only through matching values. All fifteen tables carry
 * a wkey column, and it is required in all of them except Token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    /// <summary>
    /// Binds this migration to MyContext, so migration tooling run against that context finds it.
    /// The identifier in the Migration attribute sets this migration's place in the sequence and is
    /// the value recorded in the migrations history table once Up has been applied.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20180401000000_v1804-initial")]
    public class v1804initial : Migration
    {
        /// <summary>
        /// Each CreateTable stands alone. No table references another through a constraint, so the
        /// order of the calls carries no dependency.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In Classes, grade, name and organ are required strings of up to 50 characters,
            // remarks may hold 1000, and sort and state are non-nullable int columns.
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sort = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classes", x => x.id);
                });

            // Discount rows tie a required student to an optional feescale. quotiety is a double,
            // and mode, times and state are ints. studentid and studentname are nullable columns
            // beside the required student column. The long create and verify columns are paired
            // with the nullable createsid and verifysid strings.
            migrationBuilder.CreateTable(
                name: "Discount",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    mode = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    quotiety = table.Column<double>(nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    studentname = table.Column<string>(maxLength: 50, nullable: true),
                    times = table.Column<int>(nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Discount", x => x.id);
                });

            // Entrance requires organ and term but leaves student and classes nullable, so a row
            // can exist without either. entertime is stored as a string of up to 50 characters
            // rather than a date type.
            migrationBuilder.CreateTable(
                name: "Entrance",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    entertime = table.Column<string>(maxLength: 50, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Entrance", x => x.id);
                });

            // FeeOrder supplies the organ, student and payid that the report takes through its
            // join, since the monthly table lacks them. payid is nullable. When it is null, no Pay
            // row matches and the report's receipt cell stays empty. fullprice, discount and paid
            // are double columns.
            migrationBuilder.CreateTable(
                name: "FeeOrder",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    content = table.Column<string>(maxLength: 200, nullable: true),
                    create = table.Column<long>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    fullprice = table.Column<double>(nullable: false),
                    ispay = table.Column<int>(nullable: false),
                    monthly = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    paid = table.Column<double>(nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    pushreturn = table.Column<string>(maxLength: 500, nullable: true),
                    pushstate = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeOrder", x => x.id);
                });

            // FeeOrderDetail keeps one fee line per order and reaches its order through the
            // required feeorder column. The report seeds a detail's balance from amount minus
            // discount on the row with that id. begintime and endtime are strings. feescale and
            // feescalename are both required here, while Refund leaves them nullable.
            migrationBuilder.CreateTable(
                name: "FeeOrderDetail",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    begintime = table.Column<string>(maxLength: 50, nullable: true),
                    classes = table.Column<string>(maxLength: 50, nullable: false),
                    count = table.Column<double>(nullable: false),
                    discount = table.Column<double>(nullable: false),
                    discountid = table.Column<string>(maxLength: 50, nullable: true),
                    endtime = table.Column<string>(maxLength: 50, nullable: true),
                    feeorder = table.Column<string>(maxLength: 50, nullable: false),
                    feescale = table.Column<string>(maxLength: 50, nullable: false),
                    feescalename = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    remark = table.Column<string>(maxLength: 100, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeOrderDetail", x => x.id);
                });

            // FeeOrderMonthly spreads a detail over months. year and month are plain ints that the
            // report filters and sorts on. detailid, orderid and feescale are required strings
            // pointing by value to FeeOrderDetail.id, FeeOrder.id and FeeScale.id. The table has
            // no organ or student column, so filtering the report by organ needs the join to
            // FeeOrder.
            migrationBuilder.CreateTable(
                name: "FeeOrderMonthly",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    count = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    detailid = table.Column<string>(maxLength: 50, nullable: false),
                    feescale = table.Column<string>(maxLength: 50, nullable: false),
                    islock = table.Column<int>(nullable: false),
                    month = table.Column<int>(nullable: false),
                    orderid = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    sid = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    year = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeOrderMonthly", x => x.id);
                });

            // FeeScale lists fee items. feenumber is nullable, and it is the column the report
            // tests for the TEST prefix. name is required and is what the report prints in its
            // fee-name column.
            migrationBuilder.CreateTable(
                name: "FeeScale",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    feenumber = table.Column<string>(maxLength: 50, nullable: true),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    price = table.Column<double>(nullable: false),
                    product = table.Column<string>(maxLength: 50, nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeScale", x => x.id);
                });

            // Grade links classes and grade to a required term. organ is nullable here, unlike in
            // the other tables that carry it.
            migrationBuilder.CreateTable(
                name: "Grade",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false),
                    grade = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: true),
                    term = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Grade", x => x.id);
                });

            // Pay has its own id and a separate nullable payid string. FeeOrder.payid is matched
            // against Pay.id, and the report prints Pay.payid as the receipt number. amount and
            // payamount are separate doubles, and paytime and ticket are longs.
            migrationBuilder.CreateTable(
                name: "Pay",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    from = table.Column<string>(maxLength: 50, nullable: true),
                    fromid = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payamount = table.Column<double>(nullable: false),
                    payee = table.Column<string>(maxLength: 50, nullable: true),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    payorder = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    payway = table.Column<int>(nullable: false),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    ticket = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Pay", x => x.id);
                });

            // Refund records amount and count as doubles against an optional feescale and
            // feescalename. payway and state are ints, and create and verify are longs paired with
            // nullable createsid and verifysid strings.
            migrationBuilder.CreateTable(
                name: "Refund",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    count = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    createsid = table.Column<string>(maxLength: 50, nullable: true),
                    feescale = table.Column<string>(maxLength: 50, nullable: true),
                    feescalename = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payway = table.Column<int>(nullable: false),
                    reasons = table.Column<string>(maxLength: 500, nullable: true),
                    state = table.Column<int>(nullable: false),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    verify = table.Column<long>(nullable: false),
                    verifysid = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refund", x => x.id);
                });

            // RetainerFee keeps amount and balance as separate double columns alongside the type
            // and ispay ints. The schema sets no check relating balance to amount.
            migrationBuilder.CreateTable(
                name: "RetainerFee",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    amount = table.Column<double>(nullable: false),
                    balance = table.Column<double>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    ispay = table.Column<int>(nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    payid = table.Column<string>(maxLength: 50, nullable: true),
                    paytime = table.Column<long>(nullable: false),
                    purpose = table.Column<string>(maxLength: 50, nullable: true),
                    remarks = table.Column<string>(maxLength: 500, nullable: true),
                    student = table.Column<string>(maxLength: 50, nullable: false),
                    type = table.Column<int>(nullable: false),
                    update = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RetainerFee", x => x.id);
                });

            // Staff requires name and organ. del, sex and the other int columns are non-nullable,
            // and avatar allows up to 150 characters.
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    del = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 50, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    position = table.Column<string>(maxLength: 50, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    type = table.Column<string>(maxLength: 50, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Staff", x => x.id);
                });

            // Student has the most columns. name is required but limited to 20 characters, as are
            // idnumber, the telnumber columns and the parentname columns. studentid is nullable,
            // so the report can print an empty number cell. The birthday is split across three int
            // columns instead of one date.
            migrationBuilder.CreateTable(
                name: "Student",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    avatar = table.Column<string>(maxLength: 150, nullable: true),
                    birthdayday = table.Column<int>(nullable: false),
                    birthdaymonth = table.Column<int>(nullable: false),
                    birthdayyear = table.Column<int>(nullable: false),
                    classes = table.Column<string>(maxLength: 50, nullable: true),
                    del = table.Column<int>(nullable: false),
                    enrollmentyear = table.Column<int>(nullable: false),
                    idnumber = table.Column<string>(maxLength: 20, nullable: true),
                    islock = table.Column<int>(nullable: false),
                    name = table.Column<string>(maxLength: 20, nullable: false),
                    organ = table.Column<string>(maxLength: 50, nullable: false),
                    parentname1 = table.Column<string>(maxLength: 20, nullable: true),
                    parentname2 = table.Column<string>(maxLength: 20, nullable: true),
                    pinying = table.Column<string>(maxLength: 50, nullable: true),
                    relationship1 = table.Column<string>(maxLength: 30, nullable: true),
                    relationship2 = table.Column<string>(maxLength: 30, nullable: true),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    sex = table.Column<int>(nullable: false),
                    state = table.Column<int>(nullable: false),
                    studentid = table.Column<string>(maxLength: 50, nullable: true),
                    telnumber1 = table.Column<string>(maxLength: 20, nullable: true),
                    telnumber2 = table.Column<string>(maxLength: 20, nullable: true),
                    wkey = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Student", x => x.id);
                });

            // Term identifies a period by its int year and int term. Like Token, it has no organ
            // column.
            migrationBuilder.CreateTable(
                name: "Term",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    create = table.Column<long>(nullable: false),
                    remarks = table.Column<string>(maxLength: 1000, nullable: true),
                    state = table.Column<int>(nullable: false),
                    term = table.Column<int>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    year = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Term", x => x.id);
                });

            // Token is the only table whose key column is named key instead of id. It is also the
            // only table whose wkey is nullable, and its token column holds up to 1000 characters.
            migrationBuilder.CreateTable(
                name: "Token",
                columns: table => new
                {
                    key = table.Column<string>(maxLength: 50, nullable: false),
                    https = table.Column<int>(nullable: false),
                    token = table.Column<string>(maxLength: 1000, nullable: true),
                    update = table.Column<long>(nullable: false),
                    wkey = table.Column<string>(maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Token", x => x.key);
                });
        }

        /// <summary>
        /// Reverses Up by dropping all fifteen tables and the rows in them. No foreign keys link
        /// the tables, so they can be dropped in any order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Classes");

            migrationBuilder.DropTable(
                name: "Discount");

            migrationBuilder.DropTable(
                name: "Entrance");

            migrationBuilder.DropTable(
                name: "FeeOrder");

            migrationBuilder.DropTable(
                name: "FeeOrderDetail");

            migrationBuilder.DropTable(
                name: "FeeOrderMonthly");

            migrationBuilder.DropTable(
                name: "FeeScale");

            migrationBuilder.DropTable(
                name: "Grade");

            migrationBuilder.DropTable(
                name: "Pay");

            migrationBuilder.DropTable(
                name: "Refund");

            migrationBuilder.DropTable(
                name: "RetainerFee");

            migrationBuilder.DropTable(
                name: "Staff");

            migrationBuilder.DropTable(
                name: "Student");

            migrationBuilder.DropTable(
                name: "Term");

            migrationBuilder.DropTable(
                name: "Token");
        }

        /// <summary>
        /// Describes the model the database matches after Up, mirroring every CreateTable above.
        /// For strings, IsRequired corresponds to nullable: false and HasMaxLength to maxLength.
        /// Int, long and double properties need no IsRequired, because those types cannot hold null
        /// and already map to non-nullable columns.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Sets model-wide annotations for the MySQL provider. IdentityColumn is the default
            // value-generation strategy, which only matters for numeric keys, and every key here
            // is a string. ProductVersion records the EF Core build this model was described with.
            modelBuilder
                .HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "2.0.2-rtm-10011");

            // Entity types are named here by string, so each name must match a CLR type in the
            // Models namespace. ValueGeneratedOnAdd on the string id marks the key as a value
            // assigned when a row is added.
            modelBuilder.Entity("Models.Classes", b =>
                {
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

                    b.Property<string>("remarks")
                        .HasMaxLength(1000);

                    // sort and state carry no IsRequired because int cannot be null. They map to
                    // the non-nullable int columns of Classes.
                    b.Property<int>("sort");

                    b.Property<int>("state");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Classes");
                });

            // In Discount, only organ, student and wkey are marked required among the strings,
            // which matches the three non-nullable string columns besides id in its CreateTable.
            modelBuilder.Entity("Models.Discount", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("createsid")
                        .HasMaxLength(50);

                    b.Property<string>("feescale")
                        .HasMaxLength(50);

                    b.Property<int>("mode");

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    // quotiety has no range set in the model or the table, so the schema accepts
                    // any double value, zero and negative included.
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

            // In Entrance, classes and student carry no IsRequired, which matches their nullable
            // columns and lets an entrance row lack both.
            modelBuilder.Entity("Models.Entrance", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("classes")
                        .HasMaxLength(50);

                    b.Property<long>("create");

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

            // FeeOrder marks classes, organ, student, term and wkey as required. Its optional
            // payid is resolved by the report with FirstOrDefault, which yields null when nothing
            // matches.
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

                    // payid here is a reference to Pay.id, not Pay's own payid column. The two
                    // share a name but hold different values.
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

            // FeeOrderDetail's amount and discount are the two doubles the report combines. For
            // example, amount 1200 with discount 200 seeds a balance of 1000 before any monthly
            // deductions.
            modelBuilder.Entity("Models.FeeOrderDetail", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<double>("amount");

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

            // FeeOrderMonthly keeps year and month as separate ints. Any ordering or range test
            // must compare year first and month second, so December of one year sorts before
            // January of the next.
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

                    // sid is a required string of up to 50 characters on every monthly row, so an
                    // insert must supply it.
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

            // FeeScale keeps feenumber optional and name and product required. The report depends
            // on name being present, because it HTML-encodes it straight into a cell.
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
                        .IsRequired()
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

            // Grade's organ carries no IsRequired, so grade rows, unlike most others, may have no
            // organ.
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

            // Pay marks organ, student and wkey as required strings. The payid property beside id
            // is the value the report prints as the receipt number.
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

            // Refund's feescale and feescalename are both optional. A refund can therefore exist
            // without naming a fee item.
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

            // RetainerFee keeps amount and balance as independent doubles. update and paytime are
            // longs next to create.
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

            // Staff marks name, organ and wkey as required strings. del and sex are non-nullable
            // ints.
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

            // Student caps name, idnumber and the parentname and telnumber properties at 20
            // characters, matching the columns above. Values longer than that do not fit the
            // columns.
            modelBuilder.Entity("Models.Student", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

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

            // Term has no organ property. A term row is scoped by wkey alone.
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

            // Token's key property plays the role that id plays elsewhere. It is the property
            // marked ValueGeneratedOnAdd and named in HasKey.
            modelBuilder.Entity("Models.Token", b =>
                {
                    b.Property<string>("key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<int>("https");

                    b.Property<string>("token")
                        .HasMaxLength(1000);

                    b.Property<long>("update");

                    // This wkey is the only one in the model without IsRequired, which matches its
                    // nullable column in the Token table.
                    b.Property<string>("wkey")
                        .HasMaxLength(50);

                    b.HasKey("key");

                    b.ToTable("Token");
                });
        }
    }
}
