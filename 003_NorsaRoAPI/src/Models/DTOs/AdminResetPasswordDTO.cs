/*
 * Carries only the new password an admin sets for a user.
 */
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.Models.DTOs
{
    public class AdminResetPasswordDTO
    {
        public string NewPassword { get; set; } = string.Empty;
    }
}
