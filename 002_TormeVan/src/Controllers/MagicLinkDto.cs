using System.ComponentModel.DataAnnotations;

namespace TormeVan.Controllers
{
    public class MagicLinkDto
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; }

        public string ReturnUrl { get; set; }

        /// <summary>
        /// Which sales campaign (solution page) this login came from.
        /// </summary>
        public string CampaignName { get; set; }
    }
}
