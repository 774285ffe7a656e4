/*
 * Stores Identity roles through dataService.Connection; CreateAsync inserts the role row and
 * reports success once the insert completes.
 */
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Identity;

namespace ConnectionApp.Server.Core
{
    public partial class SqlSugarRoleStore : IRoleStore<UserRoleInfo>
    {
        private readonly IDataService dataService;

        public SqlSugarRoleStore(IDataService dataService)
        {
            this.dataService = dataService;
        }

        public async Task<IdentityResult> CreateAsync(UserRoleInfo role, CancellationToken cancellationToken)
        {
            await dataService.Connection.Insertable(role).ExecuteCommandAsync();
            return IdentityResult.Success;
        }

        /// <summary>
        /// Nothing to release; the data service comes from the constructor and is not owned here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
