using System.Text.Json.Nodes;
using ValroVio.Protocol;
using static ValroVio.Protocol.KeyboardDispatchActionKind;
using K = ValroVio.Protocol.KeyboardInputDispatcher;

namespace ValroVio.Tests.Protocol;

public class InputTests
{
    private const uint KeyC = 8, KeyA = 0;

    private static (KeyboardDispatchActionKind, uint)[] Run(K d, string kind, uint key, ulong? flags = null, string? text = null, bool literal = false)
    {
        var ev = new JsonObject { ["kind"] = kind, ["keyCode"] = key };
        if (flags is { } f) ev["flags"] = f;
        if (text is not null) ev["text"] = text;
        if (literal) ev["literal"] = true;
        return K_Seq(d, ev);
    }

    private static (KeyboardDispatchActionKind, uint)[] K_Seq(K d, JsonObject ev)
        => d.ResolveSequence(JsonNode.Parse(ev.ToJsonString())!.AsObject()).Select(a => (a.Kind, a.KeyCode)).ToArray();

    [Fact]
    public void Shortcut_key_brings_its_modifier_down_and_releases_it_after_the_key()
    {
        var d = new K();
        Assert.Equal(new[] { (SendKeyDown, K.KeyCodeLeftCtrl), (SendKeyDown, KeyC) }, Run(d, "keyDown", KeyC, K.FlagControl));
        Assert.Equal(new[] { (SendKeyUp, KeyC), (SendKeyUp, K.KeyCodeLeftCtrl) }, Run(d, "keyUp", KeyC, K.FlagControl));
        Assert.Empty(d.ReleaseAllHeldKeys());
    }

    [Fact]
    public void Explicit_right_modifier_stays_down_across_keys_and_is_released_by_its_own_key()
    {
        var d = new K();
        Assert.Equal(new[] { (SendKeyDown, K.KeyCodeRightCtrl) }, Run(d, "flagsChanged", K.KeyCodeRightCtrl, K.FlagControl));
        Assert.Equal(new[] { (SendKeyDown, KeyA) }, Run(d, "keyDown", KeyA, K.FlagControl));
        Assert.Equal(new[] { (SendKeyUp, KeyA) }, Run(d, "keyUp", KeyA, K.FlagControl));
        Assert.Equal(new[] { (SendKeyUp, K.KeyCodeRightCtrl) }, Run(d, "flagsChanged", K.KeyCodeRightCtrl, 0));
    }

    [Fact]
    public void Modifier_held_on_both_sides_is_released_on_the_side_that_was_injected()
    {
        var d = new K();
        Assert.Equal(new[] { (SendKeyDown, K.KeyCodeLeftShift) }, Run(d, "flagsChanged", K.KeyCodeLeftShift, K.FlagShift));
        // Right Shift down and up while left Shift stays held: Shift is already down on the host.
        Assert.Empty(Run(d, "flagsChanged", K.KeyCodeRightShift, K.FlagShift));
        Assert.Empty(Run(d, "flagsChanged", K.KeyCodeRightShift, K.FlagShift));
        Assert.Equal(new[] { (SendKeyUp, K.KeyCodeLeftShift) }, Run(d, "flagsChanged", K.KeyCodeLeftShift, 0));
        Assert.Empty(d.ReleaseAllHeldKeys());
    }

    [Fact]
    public void Modifier_dropped_from_the_flags_is_released_before_the_next_key()
    {
        var d = new K();
        Run(d, "keyDown", KeyC, K.FlagControl | K.FlagShift);
        Assert.Equal(new[] { (SendKeyUp, K.KeyCodeLeftCtrl), (SendKeyDown, KeyA) }, Run(d, "keyDown", KeyA, K.FlagShift));
    }

    [Fact]
    public void Literal_text_is_typed_as_unicode_unless_a_shortcut_modifier_is_held()
    {
        var d = new K();
        var typed = d.ResolveSequence(new JsonObject { ["kind"] = "keyDown", ["keyCode"] = KeyA, ["flags"] = 0ul, ["text"] = "é", ["literal"] = true });
        Assert.Equal((SendUnicodeText, "é"), (typed.Single().Kind, typed.Single().Text));
        Assert.Empty(Run(d, "keyUp", KeyA, 0, "é", literal: true));

        Assert.Equal(new[] { (SendKeyDown, K.KeyCodeLeftCtrl), (SendKeyDown, KeyC) }, Run(d, "keyDown", KeyC, K.FlagControl, "c", literal: true));

        // A Ctrl left down by an earlier event is released before text is typed.
        var d2 = new K();
        Run(d2, "keyDown", K.KeyCodeLeftCtrl, K.FlagControl);
        Assert.Equal(new[] { (SendKeyUp, K.KeyCodeLeftCtrl), (SendUnicodeText, KeyA) }, Run(d2, "keyDown", KeyA, 0, "x", literal: true));
    }

    [Fact]
    public void Release_all_lifts_held_keys_then_injected_modifiers()
    {
        var d = new K();
        Run(d, "keyDown", KeyC, K.FlagControl | K.FlagAlt);
        Run(d, "keyDown", KeyA, K.FlagControl | K.FlagAlt);
        var released = d.ReleaseAllHeldKeys().Select(a => (a.Kind, a.KeyCode)).ToArray();
        Assert.Equal(new[] { (SendKeyUp, KeyA), (SendKeyUp, KeyC), (SendKeyUp, K.KeyCodeLeftAlt), (SendKeyUp, K.KeyCodeLeftCtrl) }, released);
        Assert.Empty(d.ReleaseAllHeldKeys());
    }

    [Theory]
    [InlineData("flagsChanged", K.KeyCodeCapsLock, ApplyModifierFlags)]
    [InlineData("flagsChanged", 99u, ApplyModifierFlags)]
    [InlineData("text", 0u, SendUnicodeText)]
    [InlineData("scroll", 0u, Ignore)]
    public void Other_events_map_to_their_action(string kind, uint key, KeyboardDispatchActionKind expected)
        => Assert.Equal(expected, new K().Resolve(new JsonObject { ["kind"] = kind, ["keyCode"] = key, ["text"] = "t" }).Kind);
}
