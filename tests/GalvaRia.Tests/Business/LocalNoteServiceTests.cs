/*
 * Checks that LocalNoteService refuses to save when it cannot read its store, so the existing
 * notes file is not replaced by a store holding only the new note.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Note;
using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using Xunit;

namespace GalvaRia.Tests.Business;

/// <summary>
/// Runs in the CurrentUser collection, because the test swaps the shared static account.
/// </summary>
[Collection(nameof(CurrentUser))]
public class LocalNoteServiceTests
{
    [Fact]
    public async Task AStoreThatCannotBeReadIsNotOverwrittenByTheNextSave()
    {
        var before = CurrentUser.Account;
        // A unique account gives the test its own notes file and user directory.
        var account = "tests-" + Guid.NewGuid().ToString("N");
        CurrentUser.Account = account;
        var security = new Security("USHA", "600000");
        try
        {
            await new LocalNoteService().AddNoteAsync(new NoteDataModel { Security = security, Content = "old" });

            // Another holder keeps the file busy while a fresh service loads it.
            var service = new LocalNoteService();
            // FileShare.None keeps every other open of the notes file failing until this handle is
            // disposed.
            using (File.Open(AppPaths.GetNotePath(account), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The failed load surfaces as IOException, and the new note is not written.
                await Assert.ThrowsAsync<IOException>(() => service.AddNoteAsync(new NoteDataModel { Security = security, Content = "new" }));
            }

            // Once the handle is released, the same service reads back only the original note.
            Assert.Equal(["old"], (await service.GetNotesAsync(security)).Select(note => note.Content));
        }
        finally
        {
            CurrentUser.Account = before;
            // Deletes the whole per-account directory so no test files are left behind.
            Directory.Delete(AppPaths.GetUserRootDir(account), recursive: true);
        }
    }
}
