/*
 * Converts a thread entity into a transfer object and checks its text for XSS. The entity
 * constructor copies the scalar fields, groups the thread's terms by term set through
 * ConvertTermsToTaggedTermSets, and converts the comments with CommentDto.FromComments. IsXssSafe
 * checks each comment first, then Subject, then Description, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Thread = BiPortal.Models.Entities.Thread;
using Comment = BiPortal.Models.Entities.Comment;
using BiPortal.Classes;
using BiPortal.Classes.Utils;

namespace BiPortal.Models.DTOs
{
    public class ThreadDto
    {
        /// <summary>
        /// Leaves every property at its default, for callers that fill the object field by field.
        /// </summary>
        public ThreadDto()
        {
        }

        public ThreadDto(Thread thread)
        {
            Id = thread.Id;
            Subject = thread.Subject;
            UpdatedDate = thread.UpdatedDate;
            StartDate = thread.StartDate;
            EndDate = thread.EndDate;
            AuthorId = thread.AuthorId;
            Description = thread.Description;
            // Aggregate starts from an empty list and folds in each term. Terms 10 and 11 in set 5
            // plus term 12 in set 7 give [{5:[10,11]},{7:[12]}], with sets in the order they are
            // first seen.
            ThreadTerms = thread.ThreadTerms.Aggregate(new List<TaggedTermSet>(), (current, item) => ConvertTermsToTaggedTermSets(current, item));
            Audiences = thread.Audiences;
            Comments = CommentDto.FromComments(thread.Comments);
            BiAssetId = thread.BIAssetId;
            SourceSystemId = thread.SourceSystemId;
        }

        public int Id { get; set; }
        public string Subject { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public Guid AuthorId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The entity constructor never sets this, so it stays null unless assigned.
        /// </summary>
        public List<string> Subscribers { get; set; }
        public List<TaggedTermSet> ThreadTerms { get; set; }
        public string Audiences { get; set; }
        public virtual IEnumerable<CommentDto> Comments { get; set; }
        public int BiAssetId { get; set; }
        public int SourceSystemId { get; set; }
        /// <summary>
        /// Adds the term's id to the group for its term set, creating that group the first time the
        /// set is seen. It returns the same list so Aggregate can pass it to the next term.
        /// Duplicate term ids are kept.
        /// </summary>
        private List<TaggedTermSet> ConvertTermsToTaggedTermSets(List<TaggedTermSet> current, Models.Entities.Term item)
        {
            var currentTaggedTermSet = current.FirstOrDefault(x => x.TermSet == item.TermSetId);

            if (currentTaggedTermSet == null)
            {
                currentTaggedTermSet = new TaggedTermSet()
                {
                    TermSet = item.TermSetId,
                    Terms = new List<int>() { item.Id }
                };
                current.Add(currentTaggedTermSet);
            }
            else
            {
                currentTaggedTermSet.Terms.Add(item.Id);
            }

            return current;
        }

        internal XssResult IsXssSafe()
        {
            // Comments must not be null; with an empty collection the check goes straight to
            // Subject.
            foreach (CommentDto c in Comments)
            {
                XssResult r = c.IsXssSafe();

                if (r.IsSafe == false) return r;
            }

            XssResult res = XssHelper.IsXssSafe(Subject);
            if (res.IsSafe == false) return res;

            return XssHelper.IsXssSafe(Description);
        }

    }
}
