/*
 * Creates, in one schema, the tables for custom assets and for exported tags and terms, and drops
 * them again. The schema name is read once from the context passed to the constructor and is then
 * used by every table, foreign key, index and drop. Assets is the parent table:
 * AssetEmbedParameters, AssetExperts, AssetTags and AssetTerms each point to it through AssetId
 * with cascade delete. ExportedTags and ExportedTerms have no links to the other tables. Up
 * creates the parent before its children, and Down drops the children before the parent.
 */
using System;
using BiPortal.Classes.SchemaAware;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BiPortal.Classes.Connectors.CustomAssets.Migrations
{
    /// <summary>
    /// Creates the tables CustomAssetsDbContext maps, in the schema of the context that
    /// DbSchemaAwareMigrationAssembly passes in.
    /// </summary>
    [DbContext(typeof(CustomAssetsDbContext.CustomAssetsDbContext))]
    [Migration("20260801000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Schema name for every object this migration creates or drops, so one migration class can
        /// serve contexts mapped to different schemas.
        /// </summary>
        private readonly string _schema;

        /// <summary>
        /// Reads the schema as soon as the migration is built, because Up and Down use only the
        /// stored field and never the context.
        /// </summary>
        public InitialCreate(IDbSchemaAwareContext context)
        {
            _schema = context.Schema;
        }

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the schema first, since each CreateTable below names it and would fail in a
            // schema that doesn't exist yet.
            migrationBuilder.EnsureSchema(name: _schema);

            // Assets is created before the four child tables, because their foreign keys need an
            // existing principal table.
            migrationBuilder.CreateTable(
                name: "Assets",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(nullable: true),
                    Type = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    SubType = table.Column<string>(nullable: true),
                    Url = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key, and Name, Type, SubType and Url may all be null, so two
                    // assets can share a name.
                    table.PrimaryKey("PK_Assets", x => x.Id);
                });

            // ExportedTagId is a plain integer next to the identity Id, with no unique index, so
            // the same exported id can be stored in more than one row.
            migrationBuilder.CreateTable(
                name: "ExportedTags",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ExportedTagId = table.Column<int>(nullable: false),
                    ExportedTagName = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExportedTags", x => x.Id);
                });

            // ExportedTermParentId may be null and has no foreign key, so a parent id is never
            // checked against the rows of this table.
            migrationBuilder.CreateTable(
                name: "ExportedTerms",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ExportedTermId = table.Column<int>(nullable: false),
                    ExportedTermParentId = table.Column<int>(nullable: true),
                    ExportedTermName = table.Column<string>(nullable: true),
                    ExportedTermSetName = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExportedTerms", x => x.Id);
                });

            // Holds Key/Value pairs per asset. Because of the cascade, deleting an Assets row also
            // deletes its pairs.
            migrationBuilder.CreateTable(
                name: "AssetEmbedParameters",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AssetId = table.Column<int>(nullable: false),
                    Key = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssetEmbedParameters", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AssetEmbedParameters_Assets_AssetId",
                        column: x => x.AssetId,
                        principalSchema: _schema,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId is a Guid with no foreign key here, so it isn't checked against any user
            // table. The link to Assets cascades on delete.
            migrationBuilder.CreateTable(
                name: "AssetExperts",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AssetId = table.Column<int>(nullable: false),
                    UserId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssetExperts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AssetExperts_Assets_AssetId",
                        column: x => x.AssetId,
                        principalSchema: _schema,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stores one tag string per row. Tags for one asset are found through AssetId, which
            // the index further down supports.
            migrationBuilder.CreateTable(
                name: "AssetTags",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AssetId = table.Column<int>(nullable: false),
                    Tag = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssetTags", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AssetTags_Assets_AssetId",
                        column: x => x.AssetId,
                        principalSchema: _schema,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TermId is not linked to ExportedTerms, so a term id that isn't exported can still be
            // stored.
            migrationBuilder.CreateTable(
                name: "AssetTerms",
                schema: _schema,
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AssetId = table.Column<int>(nullable: false),
                    TermId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AssetTerms", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AssetTerms_Assets_AssetId",
                        column: x => x.AssetId,
                        principalSchema: _schema,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each child table gets an index on AssetId. It serves lookups by asset and the
            // cascade deletes from Assets, which search the child rows by that column.
            migrationBuilder.CreateIndex(
                name: "IX_AssetEmbedParameters_AssetId",
                schema: _schema,
                table: "AssetEmbedParameters",
                column: "AssetId");

            migrationBuilder.CreateIndex(
                name: "IX_AssetExperts_AssetId",
                schema: _schema,
                table: "AssetExperts",
                column: "AssetId");

            migrationBuilder.CreateIndex(
                name: "IX_AssetTags_AssetId",
                schema: _schema,
                table: "AssetTags",
                column: "AssetId");

            migrationBuilder.CreateIndex(
                name: "IX_AssetTerms_AssetId",
                schema: _schema,
                table: "AssetTerms",
                column: "AssetId");
        }

        /// <summary>
        /// Dropping reverses the creation order. The tables that hold foreign keys go first,
        /// because SQL Server refuses to drop Assets while constraints still refer to it. The
        /// schema itself is left in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AssetEmbedParameters", schema: _schema);
            migrationBuilder.DropTable(name: "AssetExperts", schema: _schema);
            migrationBuilder.DropTable(name: "AssetTags", schema: _schema);
            migrationBuilder.DropTable(name: "AssetTerms", schema: _schema);
            migrationBuilder.DropTable(name: "ExportedTags", schema: _schema);
            migrationBuilder.DropTable(name: "ExportedTerms", schema: _schema);
            // Dropped last, after all four tables that refer to it are gone.
            migrationBuilder.DropTable(name: "Assets", schema: _schema);
        }
    }
}
