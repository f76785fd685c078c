/*
 * Checks that DeleteCustomOrganizationFolderAsync removes a custom folder only when it is empty,
 * reports a non-empty one together with its message count, and refuses a reserved name such as
 * Trash. Each outcome is then confirmed by listing folder counts through a separate client.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Tests.Support;
using MailKit;

namespace EmailJanitor.Tests.Imap;

public sealed class FolderDeletionTests
{
    [Fact]
    public async Task Only_an_empty_custom_folder_is_deleted()
    {
        var account = ImapTestAccount.Create();
        // The setup client is disposed before the connection opens, so both folders and the
        // receipt already exist on the server.
        using (var client = await account.OpenClientAsync())
        {
            var root = client.GetFolder(client.PersonalNamespaces[0])!;
            await root.CreateAsync("Old Projects", true);
            var full = (await root.CreateAsync("Receipts 2020", true))!;
            await full.AppendAsync(ImapTestAccount.Message("shop@example.com", "Receipt"));
        }

        await using var connection = await account.ConnectAsync();

        var empty = await connection.DeleteCustomOrganizationFolderAsync("Old Projects", CancellationToken.None);
        var notEmpty = await connection.DeleteCustomOrganizationFolderAsync("Receipts 2020", CancellationToken.None);
        var reserved = await connection.DeleteCustomOrganizationFolderAsync("Trash", CancellationToken.None);

        Assert.Equal(OrganizationFolderDeletionResult.Deleted(), empty);
        Assert.Equal(OrganizationFolderDeletionResult.NotEmpty(1), notEmpty);
        Assert.Equal(OrganizationFolderDeletionResult.Blocked(), reserved);
        using var check = await account.OpenClientAsync();
        // Maps each folder name to its message count, read after all three deletion attempts.
        var names = (await check.GetFoldersAsync(check.PersonalNamespaces[0], StatusItems.Count)).ToDictionary(folder => folder.FullName, folder => folder.Count);
        Assert.DoesNotContain("Old Projects", names.Keys);
        Assert.Equal(1, names["Receipts 2020"]);
        Assert.Contains("Trash", names.Keys);
    }
}
