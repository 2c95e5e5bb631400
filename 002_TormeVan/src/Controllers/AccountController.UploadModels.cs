/*
 * Carries one uploaded file as plain strings: its name, its content and the id of the user it
 * belongs to.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.FeatureManagement;

using TormeVan.Models;
using TormeVan.Data;
using TormeVan.Secuirty.TokenGeneration;

using System.Net.Http;
using System.Net.Http.Json;

namespace TormeVan.Controllers
{
    public class FileUploadModel
    {
        public string FileName { get; set; }
        /// <summary>
        /// The content is held as a string, so binary data must arrive text-encoded by the sender;
        /// nothing in this class checks or decodes it.
        /// </summary>
        public string FileData { get; set; }
        /// <summary>
        /// Sent by the caller in the body rather than taken from the signed-in identity.
        /// </summary>
        public string UserId { get; set; }
    }
}
