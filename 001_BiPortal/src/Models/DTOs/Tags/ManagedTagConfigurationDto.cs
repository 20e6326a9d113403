using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Models.DTOs.Tags
{
    /// <summary>
    /// The two managed-tag settings, held as the raw stored strings.
    /// </summary>
    public class ManagedTagConfigurationDto
    {
        /// <summary>
        /// The value for <see cref="BiPortal.Models.Enums.TagSubmissionBehaviour"/>
        /// </summary>
        public string TagSubmissionBehaviour { get; set; }

        /// <summary>
        /// The value for <see cref="BiPortal.Models.Enums.TagCasingBehaviour"/>
        /// </summary>
        public string TagCasingBehaviour { get; set; }
    }

    public static class ManagedTagConfigurationDtoExtensions
    {
        /// <summary>
        /// Database row names read and written by the extensions below. Adding a setting means
        /// adding it here and to both switch statements.
        /// </summary>
        private static readonly string[] RELATED_SETTINGS = { "ManagedTagsCasingBehaviour", "ManagedTagsSubmissionBehaviour" };

        /// <summary>
        /// Sets the instance properties (ex. <see cref="ManagedTagConfigurationDto.TagSubmissionBehaviour"/> and <see cref="ManagedTagConfigurationDto.TagCasingBehaviour"/>) 
        /// with data from the database. You can identify the relevant database settings
        /// based on the value of <see cref="RELATED_SETTINGS"/>.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="dbContext">The database to load data from</param>
        public static async Task<ManagedTagConfigurationDto> LoadFromDbAsync(this ManagedTagConfigurationDto self, BiPortalDbContext dbContext)
        {
            // Read-only query, so nothing loaded here is tracked. Contains on the array becomes an
            // IN filter on Name.
            var associatedValues = await dbContext.SystemInstance.Where(systemInstance => RELATED_SETTINGS.Contains(systemInstance.Name)).AsNoTracking().ToListAsync();
            // A setting with no stored row leaves its property unchanged, so it is null on a fresh
            // instance. If a name appears twice, the last row read wins.
            foreach (var systemInstance in associatedValues)
            {
                switch (systemInstance.Name)
                {
                    case "ManagedTagsCasingBehaviour":
                        self.TagCasingBehaviour = systemInstance.Value;
                        break;
                    case "ManagedTagsSubmissionBehaviour":
                    // The query returns only the two listed names, so default is reached only for
                    // the submission setting.
                    default:
                        self.TagSubmissionBehaviour = systemInstance.Value;
                        break;
                }
            }

            return self;
        }

        /// <summary>
        /// Saves the value of the instance properties (ex. <see cref="ManagedTagConfigurationDto.TagSubmissionBehaviour"/> and <see cref="ManagedTagConfigurationDto.TagCasingBehaviour"/>) 
        /// to the database. You can identify the relevant database settings
        /// based on the value of <see cref="RELATED_SETTINGS"/>.
        /// 
        /// This Will NOT save the database records.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="dbContext">The database to save data to</param>
        public static async Task<ManagedTagConfigurationDto> SaveToDbAsync(this ManagedTagConfigurationDto self, BiPortalDbContext dbContext)
        {
            // Tracked query: the assignments below are picked up by change tracking, but only
            // after the caller calls SaveChanges on the context.
            var associatedValues = await dbContext.SystemInstance.Where(systemInstance => RELATED_SETTINGS.Contains(systemInstance.Name)).ToListAsync();
            // Only existing rows are updated. A setting with no row is not created, so its value
            // is dropped.
            foreach (var systemInstance in associatedValues)
            {
                switch (systemInstance.Name)
                {
                    case "ManagedTagsCasingBehaviour":
                        systemInstance.Value = self.TagCasingBehaviour;
                        break;
                    case "ManagedTagsSubmissionBehaviour":
                    default:
                        systemInstance.Value = self.TagSubmissionBehaviour;
                        break;
                }
            }

            // Returns the same instance so calls can be chained.
            return self;
        }
    }
}
