/*
 * Flat transfer shape for a registered BI asset: its publish state, audit timestamps and user ids,
 * tags, term sets, experts, embedding settings and the source system and item it came from. It
 * holds no logic; callers fill it and read it directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BiPortal.Models.DTOs
{
    public class Asset
    {
        public int Id { get; set; }
        public bool IsPublished { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTimeOffset RegisteredDate { get; set; }
        /// <summary>
        /// PublishedDate and UpdatedBy are nullable and may be absent, whereas PublishedBy is a
        /// plain Guid that reads as Guid.Empty when never set.
        /// </summary>
        public DateTimeOffset? PublishedDate { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        public Guid RegisteredBy { get; set; }
        public Guid? UpdatedBy { get; set; }
        public Guid PublishedBy { get; set; }
        public string Connection { get; set; }
        public List<string> Tags { get; set; }
        public List<TaggedTermSet> Terms { get; set; }
        public List<string> Experts { get; set; }
        public int BiAssetTypeId { get; set; }
        public bool DoNotEmbed { get; set; }
        public string EmbedParameters { get; set; }
        public int OAuthProxyId { get; set; }
        public string SourceItemId { get; set; }
        public int SourceSystemId { get; set; }
        public string SourceSystemType { get; set; }
    }
}
