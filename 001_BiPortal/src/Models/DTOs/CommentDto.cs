/*
 * Transfer form of a discussion comment, mapped from the Comment entity and able to check its text
 * for script content. FromComment copies fields one by one, and FromComments maps a sequence
 * through it.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.DTOs
{
    public class CommentDto
    {
        public int Id { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public string Description { get; set; }
        public Guid Author { get; set; }
        public int ThreadId { get; set; }
        public int SourceSystemId { get; set; }
        /// <summary>
        /// FromComment never fills Subscribers, so DTOs built from entities carry null here.
        /// </summary>
        public List<string> Subscribers { get; set; }

        public static CommentDto FromComment(Comment comment) => new CommentDto {
            Id = comment.Id,
            Description = comment.Description,
            Author = comment.Author,
            ThreadId = comment.ThreadId,
            CreatedDate = comment.CreatedDate,
            SourceSystemId = comment.SourceSystemId
        };

        /// <summary>
        /// The Select is deferred, so the source is enumerated again each time the result is
        /// iterated.
        /// </summary>
        public static IEnumerable<CommentDto> FromComments(IEnumerable<Comment> comments) => comments.Select(comment => FromComment(comment));

        /// <summary>
        /// Only Description is passed to XssHelper; no other field is examined.
        /// </summary>
        internal XssResult IsXssSafe()
        {
            return XssHelper.IsXssSafe(this.Description);
        }
    }
}
