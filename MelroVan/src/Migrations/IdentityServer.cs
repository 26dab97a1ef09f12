/*
 * Defines an Entity Framework Core migration whose rollback step makes no schema changes.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using MelroVan.Models;

namespace MelroVan.Migrations
{
    public partial class IdentityServer : Migration
    {

        /// <summary>
        /// Reverting this migration runs no operations, so the database schema stays as it is.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
