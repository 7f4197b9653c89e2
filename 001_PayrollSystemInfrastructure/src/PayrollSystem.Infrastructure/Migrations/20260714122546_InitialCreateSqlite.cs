using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PayrollSystem.Infrastructure.Persistence;

#nullable disable

namespace PayrollSystem.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PayrollDbContext))]
    [Migration("20260714122546_InitialCreateSqlite")]
    public partial class InitialCreateSqlite : Migration
    {
    }
}
