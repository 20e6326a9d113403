/*
 * Stored discussion comment that belongs to a thread, with a static mapping from CommentDto that
 * mirrors CommentDto.FromComment.
 */
using BiPortal.Models.DTOs;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BiPortal.Models.Entities
{
    public class Comment : SourcedRecord
	{
        public DateTimeOffset CreatedDate { get; set; }
        public string Description { get; set; }
        public Guid Author { get; set; }

        public int ThreadId { get; set; }
        /// <summary>
        /// ThreadId is the key behind the Thread navigation; FromDto sets only the id, so the
        /// Thread object is left unloaded.
        /// </summary>
        [ForeignKey(nameof(ThreadId))]
        public Thread Thread { get; set; }
        public static Comment FromDto(CommentDto commentDto) => new Comment {
            Id = commentDto.Id,
            SourceSystemId = commentDto.SourceSystemId,
            CreatedDate = commentDto.CreatedDate,
            Author = commentDto.Author,
            ThreadId = commentDto.ThreadId,
            Description= commentDto.Description
        };
        /// <summary>
        /// The Select is deferred, so DTOs are converted only when the result is enumerated;
        /// Subscribers on the DTO is not carried over.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Comment> FromDtos(System.Collections.Generic.IEnumerable<CommentDto> commentDtos) => commentDtos.Select(commentDto => FromDto(commentDto));
    }
}
