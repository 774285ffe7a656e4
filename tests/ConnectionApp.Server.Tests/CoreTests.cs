/*
 * Tests helpers in Core directly, with no server. A refresh token holds the user's id and can be
 * checked for it. Two tokens for the same user differ in their first 16 bytes, and one created
 * with -1 fails validation. FileSystem reads back what it wrote and, once the file is deleted,
 * gives an empty array instead of failing.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Tests;

public class CoreTests
{
    [Fact]
    public void RefreshTokenGivesTheUserIdBack()
    {
        var user = new UserInfo { UserName = "alice", Email = "alice@example.com" };

        var token = new RefreshToken(user).Create();
        var again = new RefreshToken(user).Create();

        // Both tokens are Base64, so the first 16 decoded bytes are compared, and they must differ
        // between two tokens for the same user.
        Assert.NotEqual(Convert.FromBase64String(token)[..16], Convert.FromBase64String(again)[..16]);
        Assert.True(RefreshToken.ValidateToken(token, out var userId));
        Assert.Equal(user.Id, userId);
        Assert.False(RefreshToken.ValidateToken(new RefreshToken(user).Create(-1), out _));
    }

    [Fact]
    public async Task FileSystemWritesReadsAndDeletes()
    {
        // A fresh folder name on every run, so the file never exists before the test.
        var name = Path.Combine(Guid.NewGuid().ToString("N"), "data.bin");

        await FileSystem.WriteBytesAsync(name, [1, 2, 3]);
        var read = await FileSystem.ReadBytesAsync(name);
        await FileSystem.DeleteFileAsync(name);

        Assert.Equal(new byte[] { 1, 2, 3 }, read);
        // Reading a deleted file gives an empty array rather than throwing.
        Assert.Empty(await FileSystem.ReadBytesAsync(name));
    }
}
