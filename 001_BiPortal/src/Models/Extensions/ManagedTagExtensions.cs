/*
 * Converts tags between their entity and DTO forms, and turns a TagCasingBehaviour into the
 * matching comparer or comparison mode for matching tag values.
 */
namespace BiPortal.Models.Extensions
{
    using BiPortal.Models.DTOs;
    using BiPortal.Models.DTOs.Tags;
    using BiPortal.Models.Entities;
    using BiPortal.Models.Enums;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ManagedTagExtensions
    {
        public static IEqualityComparer<string> GetEqualityComparer(this TagCasingBehaviour tagCasingBehaviour)
        {
            // Any value other than Sensitive, including future enum members, falls back to
            // case-insensitive invariant comparison.
            return tagCasingBehaviour == TagCasingBehaviour.Sensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase;
        }

        public static StringComparison GetComparisonType(this TagCasingBehaviour tagCasingBehaviour)
        {
            return tagCasingBehaviour == TagCasingBehaviour.Sensitive
                ? StringComparison.InvariantCulture
                : StringComparison.InvariantCultureIgnoreCase;
        }

        public static TagDto ToDto(this Tag tag)
        {
            // A null Assets collection stays null. Otherwise the asset DTOs are built lazily when
            // Assets is enumerated, copying five fields from each asset.
            return new TagDto
            {
                Id = tag.Id,
                Assets = tag.Assets?.Select(asset => new BIAssetDto
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    BiAssetTypeId = asset.BIAssetTypeId,
                    IsPublished = asset.IsPublished,
                    Description = asset.Description
                }),
                IsPublished = tag.IsPublished,
                Value = tag.Value
            };
        }

        public static Tag ToModel(this TagDto tag)
        {
            // Id and Assets are left at their defaults, so the result is a new, unattached tag
            // rather than a reference to an existing row.
            return new Tag
            {
                IsPublished = tag.IsPublished,
                Value = tag.Value,
                // Newly created tags are always unnotified
                IsNotified = false,
            };
        }
    }
}
