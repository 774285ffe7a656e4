/*
 * Implements the role-store members that ASP.NET Core Identity calls, reading and writing
 * UserRoleInfo rows through dataService.Connection. Updates and deletes go straight to the
 * database and return Success unless the command throws. The name setters change only the object
 * in memory, so a later UpdateAsync or CreateAsync call is what stores them. Lookups return the
 * matching row or null.
 */
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Identity;

namespace ConnectionApp.Server.Core
{
    public partial class SqlSugarRoleStore
    {
        public async Task<IdentityResult> UpdateAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            await dataService.Connection.Updateable(role).ExecuteCommandAsync();
            return IdentityResult.Success;
        }

        public async Task<IdentityResult> DeleteAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            // Deletes by primary key. The affected-row count is not read, so a role with no row
            // also yields Success.
            await dataService.Connection.Deleteable<UserRoleInfo>().In(role.Id).ExecuteCommandAsync();
            return IdentityResult.Success;
        }

        public Task<string> GetRoleIdAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            return Task.FromResult(role.Id);
        }

        public Task<string?> GetRoleNameAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            return Task.FromResult<string?>(role.Name);
        }

        public Task SetRoleNameAsync(UserRoleInfo role, string? roleName, CancellationToken cancellationToken)
        {
            // The ! only quiets the compiler, so a null roleName is stored as null.
            role.Name = roleName!;
            return Task.CompletedTask;
        }

        public Task<string?> GetNormalizedRoleNameAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            return Task.FromResult<string?>(role.NormalizedName);
        }

        public Task SetNormalizedRoleNameAsync(UserRoleInfo role, string? normalizedName, CancellationToken cancellationToken)
        {
            role.NormalizedName = normalizedName!;
            return Task.CompletedTask;
        }

        public async Task<UserRoleInfo?> FindByIdAsync(string roleId, CancellationToken cancellationToken)
        {
            var role = await dataService.Connection.Queryable<UserRoleInfo>().InSingleAsync(roleId);
            return role;
        }

        public async Task<UserRoleInfo?> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken)
        {
            // Compares NormalizedName exactly, so the argument must already be in normalized form,
            // which RoleManager produces before calling.
            var role = await dataService.Connection.Queryable<UserRoleInfo>().Where(r => r.NormalizedName == normalizedRoleName).FirstAsync();
            return role;
        }
    }
}
