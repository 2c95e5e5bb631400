using Microsoft.EntityFrameworkCore.Migrations;

namespace TormeVan.Migrations
{
    public partial class RawOnboardingColumn : Migration
    {
    }
}
