/*
 * Saves a session through Session, then checks that listing, renaming, loading and deleting all
 * act on the same file, which is named after the session id in Config.SessionsDir.
 */
using System.Text.Json.Nodes;
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

public class SessionTests
{
    [Fact]
    public void ConversationIsSavedListedRenamedLoadedAndDeleted()
    {
        var s = new Session();
        s.Save();
        Assert.False(File.Exists(Path.Combine(Config.SessionsDir, s.Id + ".json"))); // empty: not written

        s.Messages.Add(new JsonObject { ["role"] = "user", ["content"] = "oi", ["display"] = "oi" });
        s.Messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = "olá" });
        s.Todos.Add(new TodoItem("passo", "in_progress"));
        s.Save();

        // MessageCount comes back as 1 although two messages were saved, one from the user and one
        // from the assistant.
        var listed = Assert.Single(Session.ListRecent(300), x => x.Id == s.Id);
        Assert.Equal(1, listed.MessageCount);

        // The loaded title comes back with the surrounding spaces trimmed.
        s.Rename("  Meu título  ");
        var back = Session.Load(s.Id)!;
        Assert.Equal("Meu título", back.Title);
        Assert.Equal(2, back.Messages.Count);
        Assert.Equal("oi", back.LastUserMsg!["display"]!.ToString());
        Assert.Equal("in_progress", back.Todos[0].Status);

        Assert.True(Session.Delete(s.Id));
        Assert.Null(Session.Load(s.Id));
    }
}
