/*
 * Configures delete behaviour for relationships in the EF model. Each listed sourced-record type
 * gets a required SourceSystem link that does not cascade. Asset usage logs and term managers are
 * deleted along with their parent. Both public methods return the builder, so BiPortalDbContext
 * can call them in sequence.
 */
using BiPortal.Models.Entities;
using BiPortal.Models.Interfaces;
using System.Data.Entity;

namespace BiPortal.Models.Extensions
{
    public static class ModelBuilderExtensions
    {
        public static DbModelBuilder AddSourcedRecordRules(this DbModelBuilder modelBuilder)
        {
            // This list holds 19 types. A new ISourcedRecord entity gets the non-cascading source
            // system rule only if it is added here.
            return modelBuilder
                   .ApplySourcedRecordCascadeRule<BIAssetType>()
                   .ApplySourcedRecordCascadeRule<CustomAttribute>()
                   .ApplySourcedRecordCascadeRule<CustomAttributeType>()
                   .ApplySourcedRecordCascadeRule<ResourceFile>()
                   .ApplySourcedRecordCascadeRule<StoredFile>()
                   .ApplySourcedRecordCascadeRule<Term>()
                   .ApplySourcedRecordCascadeRule<TermSet>()
                   .ApplySourcedRecordCascadeRule<ThreadSubscriber>()
                   .ApplySourcedRecordCascadeRule<Comment>()
                   .ApplySourcedRecordCascadeRule<Thread>()
                   .ApplySourcedRecordCascadeRule<Tile>()
                   .ApplySourcedRecordCascadeRule<TileLayout>()
                   .ApplySourcedRecordCascadeRule<TileFace>()
                   .ApplySourcedRecordCascadeRule<TicketNote>()
                   .ApplySourcedRecordCascadeRule<Ticket>()
                   .ApplySourcedRecordCascadeRule<HttpCall>()
                   .ApplySourcedRecordCascadeRule<Tag>()
                   .ApplySourcedRecordCascadeRule<OAuthProxy>()
                   .ApplySourcedRecordCascadeRule<DraftArea>();
        }

        public static DbModelBuilder AddOptionalCascadeDeleteRules(this DbModelBuilder modelBuilder)
        {
            // WithOptional makes the foreign key nullable. Cascade set to true still deletes a
            // BIAsset's usage log rows when the asset is deleted.
            modelBuilder.Entity<BIAsset>()
                .HasMany(t => t.UsageLogs)
                .WithOptional(val => val.BIAsset)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<Term>()
                .HasMany(tm => tm.TermManagers)
                .WithOptional(t => t.Term)
                .WillCascadeOnDelete(true);

            return modelBuilder;
        }

        private static DbModelBuilder ApplySourcedRecordCascadeRule<T>(this DbModelBuilder modelBuilder) where T : class, ISourcedRecord
        {
            // The SourceSystem link is required, and WithMany() adds no collection on
            // SourceSystem. With cascade off, deleting a source system that still has dependent
            // rows of type T fails in the database until those rows are removed.
            modelBuilder.Entity<T>()
                        .HasRequired(t => t.SourceSystem)
                        .WithMany()
                        .WillCascadeOnDelete(false);

            return modelBuilder;
        }
    }
}
