/*
 * Installs the TermAndChildTerms table-valued function in the database. UpdateDb drops any
 * existing copy and then creates it again, so it can be run repeatedly.
 */
using Azure;
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Queries
{
    internal class InDbQueries
    {

        /// <summary>
        /// object_id with type 'TF' finds only a table-valued function of that name, so the drop is
        /// skipped on a database that does not have it.
        /// </summary>
        static readonly string DropTermsAndChildTerms = @"
                            IF object_id('TermAndChildTerms', 'TF') IS NOT NULL
                            BEGIN
                                DROP FUNCTION [dbo].[TermAndChildTerms]
                            END";

        static readonly String CreateTermsAndChildTerms = @"
                            CREATE FUNCTION [dbo].[TermAndChildTerms]
                            (
	                            @StartId INT
                            )
                            RETURNS 
                            @TermsAndChildTerms TABLE 
                            (
	                            Id INT
                            )
                            AS
                            BEGIN
	                            IF @StartId <= 0
		                            WITH TermAndChildTerms (Id, ParentId)
		                            AS
		                            (
			                            SELECT t.Id, t.ParentId
			                            FROM Term AS t
			                            where ParentId IS NULL
			                            UNION ALL
			                            SELECT t.Id, t.ParentId
			                            FROM dbo.Term AS t
			                            INNER JOIN TermAndChildTerms AS ft
				                            ON t.ParentId = ft.Id
		                            )
	

		                            INSERT INTO @TermsAndChildTerms (Id)
		                            SELECT DISTINCT Id FROM TermAndChildTerms
	                            ELSE
		                            WITH TermAndChildTerms (Id, ParentId)
		                            AS
		                            (
			                            SELECT t.Id, t.ParentId
			                            FROM Term AS t
			                            where Id = @StartId
			                            UNION ALL
			                            SELECT t.Id, t.ParentId
			                            FROM dbo.Term AS t
			                            INNER JOIN TermAndChildTerms AS ft
				                            ON t.ParentId = ft.Id
		                            )
	

		                            INSERT INTO @TermsAndChildTerms (Id)
		                            SELECT DISTINCT Id FROM TermAndChildTerms
	

	                            RETURN 
                            END";

        internal static void UpdateDb(BiPortalDbContext ctx)
        {
            // The drop runs before the create because CREATE FUNCTION fails when the function
            // already exists. CREATE FUNCTION must also be the first statement of its batch, so
            // each statement is sent as a separate command.
            ctx.Database.ExecuteSqlCommand
                     (DropTermsAndChildTerms);
            ctx.Database.ExecuteSqlCommand
                     (CreateTermsAndChildTerms);
        }
    }
}
