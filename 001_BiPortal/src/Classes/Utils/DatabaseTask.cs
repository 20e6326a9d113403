/*
 * Runs a caller-supplied database delegate on the thread pool with its own BiPortalDbContext,
 * which is disposed once the delegate's task completes. Each RunAsync call gets a fresh context.
 */
using BiPortal.Models;
using System;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public class DatabaseTask
    {
        private readonly Func<BiPortalDbContext, Task> dbTask;

        public DatabaseTask(Func<BiPortalDbContext, Task> dbTask)
        {
            this.dbTask = dbTask;
        }

        public Task RunAsync()
        {
            return Task.Run(async () =>
            {
                using (var context = new BiPortalDbContext())
                {
                    // The delegate must finish using the context before its task completes,
                    // because disposal follows immediately.
                    await dbTask(context);
                }
            });
        }
    }
}
