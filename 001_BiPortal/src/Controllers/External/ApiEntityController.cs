/*
 * Exposes the external entity API: listing, bulk create, bulk update and batch delete. Each write
 * builds an ApiEntityActions around a transaction's context and lets it do the work.
 * ApiEntityActions collects validation problems in its Errors list. The transaction commits only
 * when that list is empty, and otherwise it rolls back and the errors go back as a labelled 400
 * response. After a commit, a DatabaseTask refreshes or removes the matching search results
 * through its own context. RunTransactionAsync decides whether the transaction runs under an Azure
 * retry strategy on a fresh context or directly on the controller's db.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Net;
using System.Linq.Expressions;
using System.Net.Http;
using BiPortal.Classes.Utils;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using BiPortal.Models.DTOs;
using System.Threading.Tasks;
using BiPortal.Classes.DataGlossary;
using BiPortal.Controllers.WebApiControllers;
using BiPortal.Models;
using BiPortal.Models.DTOs.External;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Controllers.Helpers;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Search;

namespace BiPortal.Controllers.External
{
    public class ApiEntityController : BaseController
    {
        [HttpGet]
        [Route("api/external/v1/entities")]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        [ResponseType(typeof(IOrderedQueryable<ApiEntityForUpdateDto>))]
        public IHttpActionResult GetEntities()
        {
            // Projects into ApiEntityForUpdateDto, the same type the PUT endpoint accepts. Source
            // and target links are reduced to id lists, custom attributes are reduced to small
            // DTOs, and the result is ordered by name.
            var entities = db.Entity
                .Include(x => x.Sources)
                .Include(x => x.Targets)
                .Include(x => x.BIAssetType)
                .Select(x => new ApiEntityForUpdateDto
                {
                    Name = x.Name,
                    Id = x.Id,
                    EntityType = x.EntityTypeId,
                    AssociationType = x.AssociationType,
                    AssociatedObjectId = x.AssociatedObjectId,
                    Sources = x.Sources.Select(y => y.Id).ToList(),
                    Targets = x.Targets.Select(y => y.Id).ToList(),
                    CustomAttributes = x.CustomAttributes.Select(y => new ApiCustomAttributeDto()
                    {
                        Id = y.Id,
                        CustomAttributeTypeId = y.CustomAttributeTypeId,
                        Value = y.Value,
                        EntityId = y.EntityId
                    }).ToList()
                })
                .OrderBy(y => y.Name);

            return Ok(entities);
        }

        [HttpPost]
        [Route("api/external/v1/entities")]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        [ResponseType(typeof(IEnumerable<ApiEntityForCreationDto>))]
        public async Task<IHttpActionResult> PostEntities(IEnumerable<ApiEntityForCreationDto> entityDtos)
        {
            // Malformed bodies are rejected here, before any transaction is opened.
            if (!ModelState.IsValid)
            {
                return BadRequest("Invalid data structure provided.");
            }

            // The transaction delegate can only return a Task, so a validation failure is passed
            // out through this captured variable and checked after the transaction finishes.
            IHttpActionResult errors = null;
            // Add entities to the database
            await RunTransactionAsync(async (db, dbTrans) =>
            {
                try
                {
                    // A single error for any item stops the commit, so a batch is either saved
                    // completely or not at all.
                    var actions = new ApiEntityActions(db);
                    var createdEntities = await actions.AddNewEntitiesAsync(entityDtos);

                    if (actions.Errors.Count == 0)
                    {
                        // The commit happens before the search refresh because the refresh uses a
                        // separate context, which can see only committed rows.
                        dbTrans.Commit();

                        // RunAsync is not awaited, so the response does not wait for the search
                        // results to be rebuilt.
                        new DatabaseTask(async (context) =>
                        {
                            await new EntitySearchResultBuilder()
                                .WithDbContext(context)
                                .WithEntityIds(createdEntities.Select(entity => entity.Id).ToList())
                                .AddOrUpdateAsync();

                        }).RunAsync();
                    }
                    else
                    {
                        dbTrans.Rollback();
                        errors = GetValidationErrorResult(actions.Errors);
                    }

                }
                catch (Exception ex)
                {
                    // The transaction is rolled back before the exception is rethrown. The using
                    // block in RunTransactionAsync then disposes it.
                    dbTrans.Rollback();
                    throw ex;
                }
            });

            if (errors != null) return errors;
            // The response echoes the DTOs exactly as they were posted, not the entities read back
            // from the database.
            return Ok(entityDtos);
        }

        [HttpPut]
        [Route("api/external/v1/entities")]
        [ResponseType(typeof(IEnumerable<ApiEntityForUpdateDto>))]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        public async Task<IHttpActionResult> PostEntities(IEnumerable<ApiEntityForUpdateDto> entities)
        {
            IHttpActionResult errors = null;
            await RunTransactionAsync(async (db, dbTrans) =>
            {
                try
                {
                    var actions = new ApiEntityActions(db);
                    var updatedEntities = await actions.UpdateExistingEntitiesAsync(entities);
                    if (actions.Errors.Count == 0)
                    {
                        dbTrans.Commit();
                        // The ids are copied into a list after the commit, so the background task
                        // gets a fixed set and not a lazy query over the tracked entities.
                        var relatedEntityIds = updatedEntities.Select(val => val.Id).ToList();

                        new DatabaseTask(async (context) =>
                        {
                            await new EntitySearchResultBuilder()
                                .WithDbContext(context)
                                .WithEntityIds(relatedEntityIds)
                                .AddOrUpdateAsync();

                        }).RunAsync();
                    }
                    else
                    {
                        dbTrans.Rollback();
                        errors = GetValidationErrorResult(actions.Errors);
                    }

                }
                catch (Exception ex)
                {
                    dbTrans.Rollback();
                    throw ex;
                }
            });

            if (errors != null) return errors;
            // A successful update returns an empty 200 rather than the updated data.
            return Ok();
        }

        [HttpPost]
        [Route("api/external/v1/entities/batchdelete")]
        [ResponseType(typeof(IEnumerable<int>))]
        [BipApiAuthKey(AllowedApiScopes = ApiScope.Glossary)]
        [RequireStandardNode]
        public async Task<IHttpActionResult> BatchDeleteEntities(IEnumerable<int> entityIds)
        {
            IHttpActionResult errors = null;

            await RunTransactionAsync(async (BiPortalDbContext db, DbContextTransaction dbTrans) =>
            {
                try
                {
                    var actions = new ApiEntityActions(db);
                    // Errors collected during deletion follow the same rule as create and update:
                    // all ids are deleted or none are.
                    await actions.DeleteEntitiesAsync(entityIds);
                    if (actions.Errors.Count == 0)
                    {
                        dbTrans.Commit();
                        // SearchResult.SourceId is compared as a string, so the ids are turned
                        // into strings first; for example, 42 becomes "42". ToList fixes the set
                        // so EF can translate Contains into an IN clause.
                        var searchIds = entityIds.Select((entityId) => entityId.ToString()).ToList();
                        new DatabaseTask(async (BiPortalDbContext cleanupDb) =>
                        {
                            // Only Entity-type search results whose SourceId matches one of the
                            // deleted ids are removed. Results for other source types that share
                            // an id are left alone.
                            List<SearchResult> resultsToDelete = await cleanupDb.SearchResults.Where(
                                (searchResult) => searchResult.SourceType == SearchResultType.Entity.ToString() && searchIds.Contains(searchResult.SourceId)
                            ).ToListAsync();

                            cleanupDb.SearchResults.RemoveRange(resultsToDelete);
                            await cleanupDb.SaveChangesAsync();
                        }).RunAsync();
                    }
                    else
                    {
                        dbTrans.Rollback();
                        errors = GetValidationErrorResult(actions.Errors);
                    }
                }
                catch (Exception ex)
                {
                    dbTrans.Rollback();
                    throw ex;
                }
            });

            if (errors != null) return errors;
            // The response echoes the requested ids whether or not each one matched an entity.
            return Ok(entityIds);
        }

        private IHttpActionResult GetValidationErrorResult(List<EntityApiError> errors)
        {
            // The body is the list of EntityApiError objects, serialized with status 400.
            var responseMessage = this.Request.CreateResponse(HttpStatusCode.BadRequest, errors);
            // Set the Reason Phrase so that client can identify Validation Errors
            responseMessage.ReasonPhrase = "Entity-Validation-Errors";
            return ResponseMessage(responseMessage);
        }

        // Opens and manages a database transaction for the provided action. This is useful for azure because
        // MicrosoftSqlAzureExecutionStrategy needs a way to dispose the context and create a new one if an 
        // applicable transient error occurs.
        private async Task RunTransactionAsync(Func<BiPortalDbContext, DbContextTransaction, Task> task)
        {
            // This flag alone decides between the retrying Azure path and the direct path.
            if (DirectoryServicesFactory.IsDbHostedOnAzure)
            {
                var executionStrategy = new MicrosoftSqlAzureExecutionStrategy();
                // If a transient error occurs, the execution strategy may run this whole delegate
                // again. That is why each attempt opens a new context and a new transaction
                // instead of reusing the controller's db.
                await executionStrategy.ExecuteAsync(async () =>
                {
                    using (var db = new BiPortalDbContext())
                    {
                        using (var dbTrans = db.Database.BeginTransaction())
                        {
                            await task(db, dbTrans);
                        }
                    }
                }, System.Threading.CancellationToken.None);
            }
            else
            {
                // Outside Azure there is no retry: the controller's own db from BaseController
                // carries the transaction, and the delegate receives that same context.
                using (var dbTrans = db.Database.BeginTransaction())
                {
                    await task(db, dbTrans);
                }
            }
        }
    }
}
