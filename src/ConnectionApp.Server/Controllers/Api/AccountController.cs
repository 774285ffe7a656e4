/*
 * Provides login, registration and token endpoints on top of ASP.NET Core Identity. Login and
 * Register work with user names and passwords through UserManager and SignInManager. Authenticate
 * and Validate use only the token check from the base controller. A successful Login or
 * Authenticate calls CreateAccessToken for the user and returns an object with UserId, Username
 * and Email. Every action accepts anonymous callers, so any token check happens inside the action
 * itself.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using ConnectionApp.Server.Models.User;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace ConnectionApp.Server.Controllers.Api
{
    [AllowAnonymous]
    [Route("api/[controller]")]
    public class AccountController : BaseController<AccountController>
    {
        private readonly SignInManager<UserInfo> _signInManager;
        private readonly UserManager<UserInfo> _userManager;

        /// <summary>
        /// Only the two Identity managers are kept here; the logger, data service, configuration
        /// and service provider go to the base controller.
        /// </summary>
        public AccountController(SignInManager<UserInfo> signInManager,
                                 UserManager<UserInfo> userManager,
                                 IConfiguration configuration,
                                 ILogger<AccountController> logger,
                                 IDataService dataService,
                                 IServiceProvider serviceProvider) :
                                 base(logger, dataService, configuration, serviceProvider)
        {
            _signInManager = signInManager;
            _userManager = userManager;
        }

        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginViewModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // An unknown user name gets the same 401 text as a wrong password, so the caller
                // cannot tell the two cases apart.
                var user = await _userManager.FindByNameAsync(model.Username);
                if (user == null)
                {
                    return Unauthorized("Invalid login attempt.");
                }


                // With lockoutOnFailure set to true, each wrong password counts toward lockout; a
                // locked-out or refused sign-in is not Succeeded and falls to the 401 below.
                var result = await _signInManager.PasswordSignInAsync(user, model.Password, model.RememberMe, lockoutOnFailure: true);
                if (result.Succeeded)
                {
                    CreateAccessToken(user);

                    // Username echoes the name as it was sent in the request, not the stored
                    // UserName.
                    return Ok(new { UserId = user.Id, Username = model.Username, Email = user.Email });
                }
                else
                {
                    return Unauthorized("Invalid login attempt.");
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex);
            }
        }

        [HttpPost("register")]
        public async Task<IActionResult> Register([FromBody] RegisterViewModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The default DateTimeOffset lies in the past, so the new account starts unlocked
                // while lockout stays enabled for later failures.
                var user = new UserInfo
                {
                    UserName = model.Username ?? string.Empty,
                    Email = model.Email ?? string.Empty,
                    PhoneNumber = string.Empty,
                    LockoutEnd = new DateTimeOffset(),
                    LockoutEnabled = true
                };
                // A null Username or Email has already become an empty string, so its normalized
                // form is empty too; otherwise the value is upper-cased with the invariant
                // culture.
                user.NormalizedUserName = !string.IsNullOrEmpty(user.UserName) ? user.UserName.ToUpperInvariant() : string.Empty;
                user.NormalizedEmail = !string.IsNullOrEmpty(user.Email) ? user.Email.ToUpperInvariant() : string.Empty;


                var result = await _userManager.CreateAsync(user, model.Password);

                if (!result.Succeeded)
                {
                    // Identity rejections, such as a taken name or a password that breaks the
                    // rules, return their error list with a 400.
                    return BadRequest(result.Errors);
                }

                return Ok("User registered successfully.");
            }
            catch (Exception ex)
            {
                return BadRequest(ex);
            }

        }

        [HttpPost("authenticate")]
        public async Task<IActionResult> Authenticate()
        {
            try
            {
                // The user id comes out of the caller's token, and the user is reloaded from it,
                // so a deleted account gets 401 even with a token that still checks out.
                if (!ValidateJwtToken(out var userId))
                {
                    return Unauthorized();
                }
                var user = await _userManager.FindByIdAsync(userId);
                if (user == null)
                {
                    return Unauthorized();
                }
                CreateAccessToken(user);

                return Ok(new { UserId = user.Id, Username = user.UserName, Email = user.Email });
            }
            catch (Exception ex)
            {
                // Unlike Login and Register, a failure here answers 401 with the exception message
                // instead of 400.
                return Unauthorized(ex.Message);
            }

        }

        [HttpPost("validate")]
        public IActionResult Validate()
        {
            // Checks the token only and never loads the user, so a token for a deleted account
            // still passes here but not in Authenticate.
            if (!ValidateJwtToken(out var _))
            {
                return Unauthorized();
            }

            return Ok();
        }
    }
}
