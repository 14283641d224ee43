/*
 * Maps DomainStepDetail to table api.domainstepdetails, naming each column after its property in
 * lower case and storing DateTime properties, nullable or not, as timestamp columns.
 */
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Models;

namespace SubdomainPlatform.Data
{
    /// <summary>EF Core context over PostgreSQL (table api.domainstepdetails, columns in lower case).</summary>
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

        public DbSet<DomainStepDetail> DomainStepDetails { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var entity = modelBuilder.Entity<DomainStepDetail>().ToTable("domainstepdetails", "api");
            foreach (var property in entity.Metadata.GetProperties())
            {
                // LabelValues maps to labelvalues, for example.
                property.SetColumnName(property.Name.ToLowerInvariant());
                if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?)) property.SetColumnType("timestamp");
            }
        }
    }
}
