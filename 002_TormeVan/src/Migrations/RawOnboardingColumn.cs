using Microsoft.EntityFrameworkCore.Migrations;

namespace TormeVan.Migrations
{
    public partial class RawOnboardingColumn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) =>
            migrationBuilder.AddColumn<string>("RawContent", "Onboardings", nullable: true);

        protected override void Down(MigrationBuilder migrationBuilder) =>
            migrationBuilder.DropColumn("RawContent", "Onboardings");
    }
}
