using Microsoft.EntityFrameworkCore.Migrations;

namespace MelroVan.Migrations
{
    public partial class IdentityServer
        : Migration
    {
    }
}
