/*
 * Holds onboarding content, version, ownership and timing fields. `CalculateRawContent` derives
 * `MinimalRawContent` from `RawContent` by parsing it as HTML with AngleSharp and removing every
 * `img` element. Steps and step criteria point back through nullable ids, and
 * `ApplicationDbContext` sets deletes to cascade along that chain.
 */
using AngleSharp.Html.Parser;
using System.ComponentModel.DataAnnotations.Schema;
using TormeVan.CustomAttributes;
using TormeVan.Interfaces;
using static TormeVan.Enums.ShareObjectType;

namespace TormeVan.Models
{
    [Sharable(ShareObjectTypeEnum.ONBOARDING)]
    public class Onboarding : IIdentification
    {
        public int Id { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string RawContent { get; set; }
        public string MinimalRawContent { get; set; }
        public string Properties { get; set; }
        public string FirstImage { get; set; }
        public int? MajorVersion { get; set; }
        public int? MinorVersion { get; set; }
        public Guid? UniqueVersionId { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public string Owner { get; set; }
        public string Role { get; set; }
        public string FileName { get; set; }
        public int SoftDelete { get; set; }
        public bool? IsAvailable { get; set; }
        public string type { get; set; }
        public string category { get; set; }
        public double? RequestedCompletionTime { get; set; }
        public double? CompletionTime { get; set; }
        public int? TimeSaved { get; set; }
        /// <summary>
        /// Entity Framework neither stores nor loads this property, so it holds only what code
        /// assigns during a request.
        /// </summary>
        [NotMapped]
        public string CurrentUserStats { get; set; }
        public virtual ICollection<OnboardingStep> OnboardingSteps { get; set; } = new List<OnboardingStep>();

        /// <summary>
        /// Keeps the steps' text for listings: MinimalRawContent is RawContent without its images.
        /// </summary>
        public void CalculateRawContent()
        {
            // A null `RawContent` is parsed as an empty string, so the result is an empty body.
            // `ToList` copies the matches before any are removed. For `<p>a</p><img src="x">`, the
            // result is `<p>a</p>`.
            var document = new HtmlParser().ParseDocument(RawContent ?? "");
            foreach (var image in document.QuerySelectorAll("img").ToList())
                image.Remove();
            // Only the body's inner HTML is kept, so anything the parser places in the head is
            // dropped. Nothing in this class calls the method, so `MinimalRawContent` changes only
            // when it is invoked after `RawContent` is set.
            MinimalRawContent = document.Body.InnerHtml;
        }
    }

    public class OnboardingStep
    {
        public int Id { get; set; }
        /// <summary>
        /// The id is nullable, but deleting the onboarding still cascades to its steps.
        /// </summary>
        public int? OnboardingId { get; set; }
        public virtual Onboarding Onboarding { get; set; }
    }

    public class OnboardingStepCriteria
    {
        public int Id { get; set; }
        public int? OnboardingStepId { get; set; }
        public virtual OnboardingStep OnboardingStep { get; set; }
    }

    public class OnboardingVersion
    {
        public int Id { get; set; }
        public int? ExternalId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string RawContent { get; set; }
        public string Properties { get; set; }
        public int? MajorVersion { get; set; }
        public int? MinorVersion { get; set; }
        public Guid? UniqueVersionId { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
    }
}
