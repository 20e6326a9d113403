/*
 * Wraps an EF Core context over one SQL Server schema for the custom assets source. Construction
 * builds options for that schema and applies any pending migrations, so the tables exist before
 * the first query. Callers then page through assets with their related tags, terms, experts and
 * embed parameters, write exported tags and terms, or empty those export tables. Disposing the
 * wrapper disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsDbContext;
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities;
using Microsoft.EntityFrameworkCore;
using EntityState = System.Data.Entity.EntityState;
using BiPortal.Classes.SchemaAware;

namespace BiPortal.Classes.Connectors.CustomAssets;

internal class CustomAssetsDb : IDisposable {
	private bool _disposed;
	private CustomAssetsDbContext.CustomAssetsDbContext Context { get; set; }

	internal CustomAssetsDb(string connectionString, string schema) {
		DbContextOptions options = GetOptions(connectionString, schema);
		Context = new CustomAssetsDbContext.CustomAssetsDbContext(options, schema);
		// Migrate runs on every construction, and because the history table sits in the same
		// schema, each schema keeps its own record of applied migrations.
		Context.Database.Migrate();
	}

	private DbContextOptions GetOptions(string connectionString, string schema) {
		var optionsBuilder = new DbContextOptionsBuilder<CustomAssetsDbContext.CustomAssetsDbContext>();
		// EF Core uses the model cache key factory to decide when a built model can be reused.
		// That factory and the migrations assembly are replaced with the schema-aware types
		// because the schema changes from one context to the next.
		return optionsBuilder.UseSqlServer(connectionString, x => x.MigrationsHistoryTable("__EFMigrationsHistory", schema))
			.ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCacheKeyFactory, SchemaAwareCacheKeyFactory>()
			.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsAssembly, DbSchemaAwareMigrationAssembly>()
			.Options;
	}

	/// <summary>
	/// Ordering by Id before Skip and Take keeps the pages stable. For example, skip 200 and take
	/// 100 returns the assets ranked 201 to 300 by Id.
	/// </summary>
	internal async Task<List<CustomAssetsEntities.Asset>> GetCustomAssetsAsync(int skip, int take) {
		return await Context.Assets.Include(asset => asset.AssetTags)
			.Include(asset => asset.AssetTerms)
			.Include(asset => asset.AssetExperts)
			.Include(asset => asset.AssetEmbedParameters)
			.OrderBy(asset => asset.Id)
			.Skip(skip)
			.Take(take)
			.ToListAsync();
	}

	internal async Task AddExportedTags(IEnumerable<ExportedTag> tags) {
		// SaveChangesAsync commits everything the context is tracking, not just the rows added
		// here.
		Context.ExportedTags.AddRange(tags);
		await Context.SaveChangesAsync();
	}

	internal async Task AddExportedTerms(IEnumerable<ExportedTerm> terms) {
		Context.ExportedTerms.AddRange(terms);
		await Context.SaveChangesAsync();
	}

	internal async Task<int> GetTotalCustomAssets() {
		return await Context.Assets.CountAsync();
	}

	internal async Task<int> ClearExportedTags() {
		// Any ] in the schema name is doubled so the name stays a single bracketed SQL Server
		// identifier. The method returns whatever ExecuteSqlRawAsync reports.
		return await Context.Database.ExecuteSqlRawAsync($"TRUNCATE TABLE [{Context.Schema?.Replace("]", "]]")}].ExportedTags");
	}

	internal async Task<int> ClearExportedTerms() {
		return await Context.Database.ExecuteSqlRawAsync($"TRUNCATE TABLE [{Context.Schema?.Replace("]", "]]")}].ExportedTerms");
	}

	#region   Idisposable
	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	~CustomAssetsDb() {
		Dispose(false);
	}

	/// <summary>
	/// The finalizer passes false and leaves the context alone, since managed objects may already
	/// be finalized. The flag turns repeated calls into no-ops.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (_disposed) return;
		if (disposing) {
			Context?.Dispose();
		}

		_disposed = true;
	}
	#endregion
}
