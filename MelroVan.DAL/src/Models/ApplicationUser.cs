/*
 * Extends the ASP.NET Core Identity user with a full name, a creation time, a deletion flag and a
 * source.
 */
using Microsoft.AspNetCore.Identity;
using System;

namespace MelroVan.DAL.Models
{
	public class ApplicationUser : IdentityUser
	{
		public string FullName { get; set; }
		public DateTime Created { get; set; }
		public bool IsDeleted { get; set; }
		public string Source { get; set; }
	}
}
