/*
 * Maps a BIAsset entity into a flat transfer object and checks its user-entered text. The mapping
 * constructor copies scalar fields, converts tags through ToDto, parses the Experts JSON and
 * groups the asset's terms by term set through ConvertTermsToTaggedTermSets. IsXssSafe runs
 * XssHelper over Name, Description and then each tag.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.DTOs
{
    public class BIAssetDto
    {
        /// <summary>
        /// Leaves every property at its default; Tags stays null, so IsXssSafe needs Tags assigned
        /// first.
        /// </summary>
        public BIAssetDto()
        {

        }

        /// <summary>
        /// Expects BIAssetTags and BIAssetTerms to be non-null, since both are enumerated directly.
        /// SourceSystemType is not set here and stays null unless assigned later.
        /// </summary>
        public BIAssetDto(BIAsset biAsset)
        {
            Id = biAsset.Id;
            IsPublished = biAsset.IsPublished;
            Name = biAsset.Name;
            Description = biAsset.Description;
            RegisteredDate = biAsset.RegisteredDate;
            PublishedDate = biAsset.PublishedDate;
            UpdatedDate = biAsset.UpdatedDate;
            RegisteredBy = biAsset.RegisteredBy;
            UpdatedBy = biAsset.UpdatedBy;
            PublishedBy = biAsset.PublishedBy;
            Connection = biAsset.Connection;
             Tags = biAsset.BIAssetTags.Select(val => val.ToDto()).ToList();
            // Experts is kept on the entity as a JSON array of strings; a null column stays null
            // here rather than becoming an empty list.
            Experts = biAsset.Experts == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(biAsset.Experts);
            DoNotEmbed = biAsset.DoNotEmbed;
            EmbedParameters = biAsset.EmbedParameters;
            BiAssetTypeId = biAsset.BIAssetTypeId;
            OAuthProxyId = biAsset.OAuthProxyId;
            SourceItemId = biAsset.SourceItemId;
            SourceSystemId = biAsset.SourceSystemId;
            // Aggregate threads one list through every term, so terms are grouped by TermSetId in
            // first-seen order. Example: terms 5 (set 1), 7 (set 2), 9 (set 1) give two groups,
            // set 1 with [5, 9] and set 2 with [7].
            Terms = biAsset.BIAssetTerms.
                Aggregate(new List<TaggedTermSet>(), (current, item) => ConvertTermsToTaggedTermSets(current, item));
            DraftAreaId = biAsset.DraftAreaId;
            DraftArea = DraftAreaDto.FromEntity(biAsset.DraftArea);
        }

        public int Id { get; set; }
        public bool IsPublished { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTimeOffset RegisteredDate { get; set; }
        public DateTimeOffset? PublishedDate { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        public Guid RegisteredBy { get; set; }
        public Guid? UpdatedBy { get; set; }
        public Guid PublishedBy { get; set; }
        public string Connection { get; set; }
        public List<Tags.TagDto> Tags { get; set; }
        public List<string> Experts { get; set; }
        public bool DoNotEmbed { get; set; }
        public string EmbedParameters { get; set; }
        public int BiAssetTypeId { get; set; }
        public int? DraftAreaId { get; set; }
        public DraftAreaDto DraftArea { get; set; }
        public int OAuthProxyId { get; set; }
        public string SourceItemId { get; set; }
        public int SourceSystemId { get; set; }
        public string SourceSystemType { get; set; }
        public List<TaggedTermSet> Terms { get; set; } 

        /// <summary>
        /// Finds the group for the term's set by linear search. It either creates the group with
        /// the term id as its first entry or appends the id to the existing group. It returns the
        /// same list instance, which Aggregate passes to the next step.
        /// </summary>
        private List<TaggedTermSet> ConvertTermsToTaggedTermSets(List<TaggedTermSet> current, Term item)
        {
            var taggedTermSet = current.FirstOrDefault(x => x.TermSet == item.TermSetId);
            if (taggedTermSet == null)
            {
                taggedTermSet = new TaggedTermSet
                {
                    TermSet = item.TermSetId,
                    Terms = new List<int> { item.Id }
                };
                current.Add(taggedTermSet);
            }
            else
            {
                taggedTermSet.Terms.Add(item.Id);
            }
            return current;
        }

        /// <summary>
        /// Returns the first unsafe result, checking Name, then Description, then the tags in list
        /// order; when all pass it returns the last result checked.
        /// </summary>
        internal XssResult IsXssSafe()
        {
            var xssResult = XssHelper.IsXssSafe(Name);
            if (!xssResult.IsSafe)
                return xssResult;
            xssResult = XssHelper.IsXssSafe(Description);
            if (!xssResult.IsSafe)
                return xssResult;
            foreach (var item in Tags)
            {
                xssResult = item.IsXssSafe();
                if (!xssResult.IsSafe)
                    return xssResult;
            }
            return xssResult;
        }
    }
}
