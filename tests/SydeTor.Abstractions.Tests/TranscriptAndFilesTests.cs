/*
 * Tests cover the transcript JSON serializer and scratch-directory cleanup. The round-trip test
 * writes one part of each kind and reads it back, checking order and each kind's own fields. The
 * lenient test feeds malformed and unknown entries to show that reading skips or fills them in
 * while writing throws. The scratch test builds a temp root holding a live lease, an old orphan
 * and a new directory, sweeps it and checks what is left.
 */
using System.Text.Json.Nodes;
using SydeTor.Abstractions.IO;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Abstractions.Tests;

public class ChatTranscriptJsonTests
{
    /// <summary>
    /// A part kind the serializer has no mapping for; 493 uses it to show that writing throws.
    /// </summary>
    private sealed record UnknownPart : ChatContentPart;

    [Fact]
    public void Parts_round_trip_in_order()
    {
        var binding = new ProviderContextBinding { Provider = "openai", Model = "m", AuthorityDigest = "d1" };
        IReadOnlyList<ChatContentPart> parts =
        [
            new TextPart("hi"),
            new ToolUsePart("call-1", "search", new JsonObject { ["q"] = "x" }) { IsNativeAsync = true },
            new ToolResultPart("call-1", "found", IsError: true),
            new ImagePart("AAAA", "image/jpeg"),
            new ResponsesOutputPart(new JsonArray(new JsonObject { ["type"] = "message" }), binding),
        ];

        // Serialize and then Deserialize must give back all five parts in their original order.
        var back = ChatTranscriptJson.Deserialize(ChatTranscriptJson.Serialize(parts));

        Assert.Equal(5, back.Count);
        Assert.Equal("hi", Assert.IsType<TextPart>(back[0]).Text);
        var use = Assert.IsType<ToolUsePart>(back[1]);
        Assert.True(use.IsNativeAsync);
        Assert.Equal("x", (string?)use.Input["q"]);
        Assert.True(Assert.IsType<ToolResultPart>(back[2]).IsError);
        Assert.Equal("image/jpeg", Assert.IsType<ImagePart>(back[3]).MediaType);
        Assert.Equal("d1", Assert.IsType<ResponsesOutputPart>(back[4]).Binding.AuthorityDigest);
    }

    [Fact]
    public void Reading_is_lenient_and_writing_is_strict()
    {
        var back = ChatTranscriptJson.Deserialize(
            """[1, {"type":"responses_compaction","items":[]}, {"type":"tool_use","name":"n"}, {"type":"mystery"}, {"type":"image","data":"AA"}]""");

        // Only the tool_use and image entries survive; the bare number, the compaction entry with
        // no items and the unknown "mystery" type are dropped.
        Assert.Equal(2, back.Count);
        // A tool use read with no id is given a 32-character id.
        Assert.Equal(32, Assert.IsType<ToolUsePart>(back[0]).Id.Length);
        // An image with no media type is read as image/png.
        Assert.Equal("image/png", Assert.IsType<ImagePart>(back[1]).MediaType);
        Assert.Empty(ChatTranscriptJson.Deserialize("{}"));
        Assert.Throws<InvalidOperationException>(() => ChatTranscriptJson.Serialize([new UnknownPart()]));
        // An unknown role string falls back to User.
        Assert.Equal(ChatRole.User, ChatTranscriptJson.RoleFromString("bot"));
    }
}

public class ManagedScratchTests
{
    [Fact]
    public void Sweep_reclaims_old_unowned_directories_and_keeps_live_leases()
    {
        // A unique root for each run keeps runs apart from each other and from real scratch data.
        var root = Path.Combine(Path.GetTempPath(), "h004-scratch-" + Guid.NewGuid().ToString("N"));
        try
        {
            var lease = ManagedScratch.Create(root, "live work");
            var orphan = Directory.CreateDirectory(Path.Combine(root, "orphan"));
            File.WriteAllText(Path.Combine(orphan.FullName, "data.bin"), "12345");
            var old = DateTime.UtcNow.AddDays(-3);
            File.SetLastWriteTimeUtc(Path.Combine(orphan.FullName, "data.bin"), old);
            // The file and the directory are both backdated three days, so the orphan reads as old
            // by either timestamp.
            Directory.SetLastWriteTimeUtc(orphan.FullName, old);
            // This directory has no owner but is new, so the sweep must keep it.
            var recent = Directory.CreateDirectory(Path.Combine(root, "recent"));

            var result = ManagedScratch.Sweep(root);

            Assert.Equal(1, result.Removed);
            // The reclaimed byte count is the size of the orphan's one file: the five characters
            // "12345".
            Assert.Equal(5, result.ReclaimedBytes);
            Assert.False(Directory.Exists(orphan.FullName));
            Assert.True(Directory.Exists(lease.Path));
            Assert.True(Directory.Exists(recent.FullName));
            Assert.Equal(ScratchOwnerState.ThisProcess, ManagedScratch.InspectOwner(lease.Path));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }
}
