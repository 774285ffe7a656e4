/*
 * Carries the registration form fields, and data-annotation validation rejects malformed input
 * before a handler uses it. The username follows the same 3-to-20 letters-or-digits rule as the
 * login form, and the email must parse as an address.
 */
using System.ComponentModel.DataAnnotations;

namespace ConnectionApp.Server.Models.User
{
    public class RegisterViewModel
    {
        [Required(ErrorMessage = "Username is required")]
        [RegularExpression(@"^[a-zA-Z0-9]{3,20}$", ErrorMessage = "Username must be between 3 and 20 characters and can contain only letters and numbers.")]
        public string Username { get; set; } = null!;

        [Required]
        [EmailAddress]
        public string Email { get; set; } = null!;

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = null!;

        /// <summary>
        /// Compare checks ConfirmPassword against Password using ordinal string equality, so "Abc1"
        /// and "abc1" fail with the mismatch message.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; } = null!;
    }
}
