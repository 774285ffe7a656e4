/*
 * Stores Identity users through dataService.Connection. Only CreateAsync, UpdateAsync and the two
 * Find methods touch the database. Every Set, Increment and Reset method changes only the UserInfo
 * object in memory, so those changes are saved only when UpdateAsync later writes the object, and
 * the Get methods read its properties without a query.
 */
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Identity;

namespace ConnectionApp.Server.Core
{
    public class SqlSugarUserStore : IUserStore<UserInfo>, IUserPasswordStore<UserInfo>, IUserLockoutStore<UserInfo>
    {
        private readonly IDataService dataService;

        public SqlSugarUserStore(IDataService dataService)
        {
            this.dataService = dataService;
        }

        public async Task<IdentityResult> CreateAsync(UserInfo user, CancellationToken cancellationToken)
        {
            await dataService.Connection.Insertable(user).ExecuteCommandAsync();
            return IdentityResult.Success;
        }

        public Task<IdentityResult> DeleteAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(IdentityResult.Success);
        }

        public async Task<UserInfo?> FindByIdAsync(string userId, CancellationToken cancellationToken)
        {
            // Looks the user up by primary key, using the string that GetUserIdAsync builds from
            // Id.
            var user = await dataService.Connection.Queryable<UserInfo>().InSingleAsync(userId);
            return user;
        }

        public async Task<UserInfo?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
        {
            // Matches NormalizedUserName exactly, so callers must pass the normalized form that
            // SetNormalizedUserNameAsync stored.
            var user = await dataService.Connection.Queryable<UserInfo>().Where(u => u.NormalizedUserName == normalizedUserName).FirstAsync();
            return user;
        }

        public Task<string?> GetNormalizedUserNameAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.NormalizedUserName);
        }

        public Task<string?> GetUserIdAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Id.ToString());
        }

        public Task<string?> GetUserNameAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.UserName);
        }

        public Task SetNormalizedUserNameAsync(UserInfo user, string? normalizedName, CancellationToken cancellationToken)
        {
            // The null-forgiving operator only silences the compiler; a null name is stored as
            // null.
            user.NormalizedUserName = normalizedName!;
            return Task.CompletedTask;
        }

        public Task SetUserNameAsync(UserInfo user, string? userName, CancellationToken cancellationToken)
        {
            user.UserName = userName!;
            return Task.CompletedTask;
        }

        public async Task<IdentityResult> UpdateAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // Writes the object back, which is where the password hash, lockout and failed-count
            // values set by the methods below get saved.
            await dataService.Connection.Updateable(user).ExecuteCommandAsync();
            return IdentityResult.Success;
        }

        public Task SetPasswordHashAsync(UserInfo user, string? passwordHash, CancellationToken cancellationToken)
        {
            user.PasswordHash = passwordHash;
            return Task.CompletedTask;
        }

        public Task<string?> GetPasswordHashAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.PasswordHash);
        }

        public Task<bool> HasPasswordAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // True only when a hash is stored; IsNullOrEmpty treats null and empty alike as no
            // password.
            return Task.FromResult(!string.IsNullOrEmpty(user.PasswordHash));
        }

        public Task<DateTimeOffset?> GetLockoutEndDateAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // A null LockoutEnd means no lockout end is set.
            return Task.FromResult(user.LockoutEnd);
        }

        public Task SetLockoutEndDateAsync(UserInfo user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken)
        {
            user.LockoutEnd = lockoutEnd;
            return Task.CompletedTask;
        }

        public Task<int> IncrementAccessFailedCountAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // Pre-increment changes the object and returns the new count: a user at 2 failures is
            // set to 3 and 3 is returned.
            return Task.FromResult(++user.AccessFailedCount);
        }

        public Task ResetAccessFailedCountAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // Resets only the in-memory counter; it reaches the database when UpdateAsync runs.
            user.AccessFailedCount = 0;
            return Task.CompletedTask;
        }

        public Task<int> GetAccessFailedCountAsync(UserInfo user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.AccessFailedCount);
        }

        public Task<bool> GetLockoutEnabledAsync(UserInfo user, CancellationToken cancellationToken)
        {
            // Read from the object, not the database; Identity uses it to decide whether failed
            // attempts can lock this user out.
            return Task.FromResult(user.LockoutEnabled);
        }

        public Task SetLockoutEnabledAsync(UserInfo user, bool enabled, CancellationToken cancellationToken)
        {
            user.LockoutEnabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to dispose; the data service is injected and not owned by the store.
        /// </summary>
        public void Dispose()
        { }
    }
}
